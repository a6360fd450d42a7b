/*
 * Checks help search and localization. HelpWindow.Matches must find an article only when every
 * query term matches somewhere in it. Loc must fall back to English for an unknown language,
 * return an unknown key as itself, and, on a switch, raise the indexer change and save the choice
 * to a file under the user profile.
 */
using System.ComponentModel;
using DorlaZo.DesktopMac.Help;
using DorlaZo.DesktopMac.Localization;
using DorlaZo.DesktopMac.Views;

namespace DorlaZo.Tests;

public class HelpAndLocTests
{
    // What the help window lists for a query: its own lower-cased, trimmed query through its own matching.
    private static List<HelpArticle> Search(string query) =>
        HelpContent.Categories.SelectMany(c => c.Articles)
            .Where(a => HelpWindow.Matches(a, query.Trim().ToLowerInvariant())).ToList();

    [Fact]
    public void SearchFindsTheCopyTradingArticleWithItsText()
    {
        // The copy-trading article must carry a paragraph, a non-empty steps list and a tip.
        var article = Assert.Single(Search("Copy"), a => a.Id == "copy-trading");
        Assert.Contains(article.Body, b => b.P != null);
        Assert.Contains(article.Body, b => b.Steps is { Length: > 0 });
        Assert.Contains(article.Body, b => b.Tip != null);
    }

    [Fact]
    public void EveryTermMustMatchSomewhere()
    {
        Assert.Contains(Search("leader mirror"), a => a.Id == "copy-trading");
        // "copy" alone would match, but "zzqx" matches nothing, so the article drops out.
        Assert.Empty(Search("copy zzqx"));
    }

    [Fact]
    public void LocFallsBackToEnglishAndSwitchesAtOnce()
    {
        var loc = Loc.Instance;
        // Switching languages writes this file, so the test keeps its content and restores it in
        // finally, or deletes the file if it did not exist.
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorlazo", "lang.txt");
        string? saved = File.Exists(file) ? File.ReadAllText(file) : null;
        string before = loc.Language;
        var changed = new List<string?>();
        PropertyChangedEventHandler onChanged = (_, e) => changed.Add(e.PropertyName);
        try
        {
            // An unknown code falls back to en.
            loc.Language = "xx";
            Assert.Equal("en", loc.Language);
            Assert.Equal("Sign in", loc["auth.signIn"]);
            Assert.Equal("no.such.key", loc["no.such.key"]);

            loc.PropertyChanged += onChanged;
            loc.SelectedLanguage = loc.Languages.First(l => l.Code == "es");
            Assert.Equal("Iniciar sesión", loc["auth.signIn"]);
            // "Item[]" is the name that tells bindings to re-read the indexer, so bound text
            // refreshes at once.
            Assert.Contains("Item[]", changed);
            Assert.Equal("es", File.ReadAllText(file).Trim());
        }
        finally
        {
            loc.PropertyChanged -= onChanged;
            loc.Language = before;
            if (saved is null) File.Delete(file); else File.WriteAllText(file, saved);
        }
    }
}
