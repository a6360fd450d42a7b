/*
 * Holds a name and a type string as one immutable value, compared by content.
 */
namespace DorlaZo.Mql4Runtime;

public record Param(string Name, string Type);
