using System.Collections.Generic;

namespace DorlaZo.Mql4Runtime;

public readonly record struct DebugVariable(string Name, string Value, string Type, string Scope, object? Raw = null);

/// <summary>
/// Equality uses the Variables list's own Equals, not its contents.
/// </summary>
public readonly record struct DebugFrame(int Index, string Function, int Line, IReadOnlyList<DebugVariable> Variables);
