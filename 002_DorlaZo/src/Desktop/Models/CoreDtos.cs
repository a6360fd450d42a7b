namespace DorlaZo.Desktop.Models;

/// <summary>
/// DTO mirrors of the JSON shapes used by the AI provider and chat calls.
/// </summary>
public record AiProviderInfo(string Id, string Label, string Model, bool IsDefault);
/// <summary>
/// Value equality: two messages with the same role and text compare equal.
/// </summary>
public record AiChatMsg(string Role, string Content);
public record AiChatResult(string Provider, string Model, string Reply);
