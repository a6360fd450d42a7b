/*
 * Immutable value holding a line, column, message and severity, where severity defaults to
 * "error".
 */
namespace DorlaZo.Mql4Runtime;

public readonly record struct CompileError(
    int Line,
    int Column,
    string Message,
    string Severity = "error");
