using System.Collections.Generic;

namespace DorlaZo.Mql4Runtime;

public readonly record struct DebugVariable(string Name, string Value, string Type, string Scope, object? Raw = null);

/// <summary>
/// Equality uses the Variables list's own Equals, not its contents.
/// </summary>
public readonly record struct DebugFrame(int Index, string Function, int Line, IReadOnlyList<DebugVariable> Variables);

/// <summary>
/// The outcome of a watch or hover expression. DebugEval builds it; the debugger's clients also
/// read it back as a JSON body, so it has a parameterless constructor and settable members.
/// </summary>
public class DebugEvalResult
{
    public bool Ok { get; set; }
    public string Value { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Error { get; set; }

    /// <summary>The evaluated value itself, for drilling into arrays and structs; not sent.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public object? Raw { get; set; }

    public DebugEvalResult() { }

    public DebugEvalResult(bool ok, string value, string type, string? error)
    {
        Ok = ok; Value = value; Type = type; Error = error;
    }

    public static DebugEvalResult Fail(string error) => new(false, "", "", error);
}
