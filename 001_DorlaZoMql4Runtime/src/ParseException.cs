/*
 * Like LexException, its message has a "Line N: " prefix, while RawMessage keeps the text without
 * that prefix.
 */
using System;

namespace DorlaZo.Mql4Runtime;

public class ParseException : Exception
{
    public int Line { get; }
    public int Column { get; }
    public string RawMessage { get; }
    public ParseException(string msg, int line, int column = 0) : base($"Line {line}: {msg}")
    {
        Line = line; Column = column; RawMessage = msg;
    }
}
