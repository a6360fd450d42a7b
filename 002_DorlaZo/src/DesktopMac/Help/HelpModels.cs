/*
 * Immutable records that model help content, where categories contain articles and each article's
 * body is a sequence of optional blocks.
 */
namespace DorlaZo.DesktopMac.Help;

public record HelpBlock(string? Title = null, string? Paragraph = null, string[]? Bullets = null, string? Note = null, string? ImageCaption = null)
{
    /// <summary>
    /// These aliases hold no storage of their own and simply return the constructor properties.
    /// </summary>
    public string? H => Title; public string? P => Paragraph; public string[]? Steps => Bullets; public string? Tip => Note; public string? Where => ImageCaption;
}
public record HelpArticle(string Id, string Title, string Summary, string[] Keywords, HelpBlock[] Body);
public record HelpCategory(string Id, string Title, string Icon, HelpArticle[] Articles);
