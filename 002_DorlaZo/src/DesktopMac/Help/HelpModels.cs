namespace DorlaZo.DesktopMac.Help;

/// <summary>
/// Every part may be null; nothing limits a block to one kind.
/// </summary>
public record HelpBlock(string? H = null, string? P = null, string[]? Steps = null, string? Tip = null, string? Where = null);
public record HelpArticle(string Id, string Title, string Summary, string[] Keywords, HelpBlock[] Body);
public record HelpCategory(string Id, string Title, string Icon, HelpArticle[] Articles);
