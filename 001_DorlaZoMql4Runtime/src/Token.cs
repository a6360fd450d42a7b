/*
 * Immutable value holding a TokenType, text, double and int values, a line, and a column that
 * defaults to 0.
 */
namespace DorlaZo.Mql4Runtime;

public readonly record struct Token(
    TokenType Type,
    string Text,
    double DoubleValue,
    int IntValue,
    int Line,
    int Column = 0);
