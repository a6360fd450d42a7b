/*
 * Builds a help window whose left column is rebuilt from HelpContent.Categories on every
 * search-box edit, and whose right column is rebuilt from one HelpArticle whenever a nav button is
 * clicked. BuildNav and RenderArticle each clear their panel and regenerate every child, so no
 * control survives between renders. Each nav button captures its article in a click handler that
 * calls RenderArticle. Colours come from FindBrush, which falls back to gray when a theme key is
 * missing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DorlaZo.DesktopMac.Help;
using System.Linq;

// Step-by-step help for ZT4. Left nav (search + articles grouped by topic), right
// panel renders the chosen article. Brushes resolve from the app theme via FindResource.

namespace DorlaZo.DesktopMac.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// InitializeComponent must run first so SearchBox, NavPanel and ArticlePanel exist. The
    /// opening article is read by index, so HelpContent needs at least one category holding at
    /// least one article, or the constructor throws.
    /// </summary>
    public HelpWindow()
    {
        InitializeComponent();
        // A null search text is treated as empty, which restores the full grouped list.
        SearchBox.TextChanged += (_, _) => BuildNav(SearchBox.Text ?? "");
        BuildNav("");
        RenderArticle(HelpContent.Categories[0].Articles[0]);
    }

    /// <summary>
    /// Looks the key up through this window's resources; a missing key, or a value that is not a
    /// brush, yields gray instead of failing.
    /// </summary>
    private IBrush FindBrush(string key) =>
        this.TryFindResource(key, out var r) && r is IBrush br ? br : Brushes.Gray;

    // ---------- nav ----------

    private void BuildNav(string query)
    {
        NavPanel.Children.Clear();
        // Trimming means a whitespace-only query also shows the full grouped list. Lowercasing
        // here is what lets Matches compare against its lowercased haystack.
        query = query.Trim().ToLowerInvariant();

        if (query.Length == 0)
        {
            foreach (var cat in HelpContent.Categories)
            {
                NavPanel.Children.Add(CatHeader($"{cat.Icon}  {cat.Title}"));
                foreach (var a in cat.Articles) NavPanel.Children.Add(NavButton(a));
            }
            return;
        }

        // Search flattens all categories, so results lose their grouping and keep
        // category-then-article order.
        var results = HelpContent.Categories
            .SelectMany(c => c.Articles)
            .Where(a => Matches(a, query))
            .ToList();

        NavPanel.Children.Add(CatHeader($"Results ({results.Count})"));
        if (results.Count == 0)
            NavPanel.Children.Add(new TextBlock { Text = "No articles match.", Foreground = FindBrush("TextMutedBrush"), FontSize = 12, Margin = new Thickness(6, 4, 0, 0) });
        foreach (var a in results) NavPanel.Children.Add(NavButton(a));
    }

    /// <summary>
    /// Expects q already lowercased. Each space-separated term must occur as a substring somewhere
    /// in the combined text, so "export pdf" matches only when both terms appear. Null block fields
    /// interpolate as empty text. A query with no terms makes All return true.
    /// </summary>
    internal static bool Matches(HelpArticle a, string q)
    {
        // match against title, summary, keywords, and all body text
        string bodyText = string.Join(' ', a.Body.Select(b => $"{b.H} {b.P} {b.Tip} {b.Where} {(b.Steps != null ? string.Join(' ', b.Steps) : "")}"));
        string hay = (a.Title + " " + a.Summary + " " + string.Join(' ', a.Keywords) + " " + bodyText).ToLowerInvariant();
        return q.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).All(hay.Contains);
    }

    private TextBlock CatHeader(string text) => new()
    {
        Text = text, FontWeight = FontWeight.Bold, FontSize = 11,
        Foreground = FindBrush("TextMutedBrush"), Margin = new Thickness(6, 10, 0, 4)
    };

    private Button NavButton(HelpArticle a)
    {
        var b = new Button
        {
            Content = a.Title,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = FindBrush("TextPrimaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 5),
            FontSize = 12
        };
        // The handler captures this article, so the button keeps opening it through later nav
        // rebuilds until the button itself is discarded.
        b.Click += (_, _) => RenderArticle(a);
        return b;
    }

    // ---------- article ----------

    private void RenderArticle(HelpArticle a)
    {
        ArticlePanel.Children.Clear();

        ArticlePanel.Children.Add(new TextBlock
        {
            Text = a.Title, FontSize = 19, FontWeight = FontWeight.Bold,
            Foreground = FindBrush("TextPrimaryBrush"), Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap
        });
        ArticlePanel.Children.Add(new TextBlock
        {
            Text = a.Summary, FontSize = 13, Foreground = FindBrush("TextMutedBrush"),
            Margin = new Thickness(0, 0, 0, 16), TextWrapping = TextWrapping.Wrap
        });

        // A block may set any mix of fields. Within one block they always render in this order:
        // heading, paragraph, steps, tip, location.
        foreach (var block in a.Body)
        {
            if (block.H != null)
                ArticlePanel.Children.Add(new TextBlock
                {
                    Text = block.H, FontSize = 13, FontWeight = FontWeight.Bold,
                    Foreground = FindBrush("AccentBrush"), Margin = new Thickness(0, 8, 0, 6), TextWrapping = TextWrapping.Wrap
                });

            if (block.P != null)
                ArticlePanel.Children.Add(Para(block.P, FindBrush("TextPrimaryBrush"), new Thickness(0, 0, 0, 8)));

            if (block.Steps != null)
            {
                // Numbering restarts for each block, so three steps produce "1.", "2.", "3." even
                // after an earlier list.
                int n = 1;
                foreach (var s in block.Steps)
                    ArticlePanel.Children.Add(Para($"{n++}.  {s}", FindBrush("TextPrimaryBrush"), new Thickness(12, 2, 0, 2)));
            }

            if (block.Tip != null)
                ArticlePanel.Children.Add(TipBox(block.Tip));

            if (block.Where != null)
                ArticlePanel.Children.Add(new TextBlock
                {
                    Text = "📍 Where: " + block.Where, FontSize = 11, Foreground = FindBrush("TextMutedBrush"),
                    Margin = new Thickness(0, 2, 0, 8), TextWrapping = TextWrapping.Wrap
                });
        }
    }

    /// <summary>
    /// Static because the caller supplies the brush, so it needs no resource lookup of its own.
    /// </summary>
    private static TextBlock Para(string text, IBrush brush, Thickness margin) => new()
    {
        Text = text, Foreground = brush, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
        Margin = margin, LineHeight = 19
    };

    /// <summary>
    /// The translucent fill is a fixed colour that does not follow the theme. Only the left edge is
    /// drawn, three units wide, in the accent brush.
    /// </summary>
    private Border TipBox(string text) => new()
    {
        Background = new SolidColorBrush(Color.Parse("#1A3B82F6")),
        BorderBrush = FindBrush("AccentBrush"),
        BorderThickness = new Thickness(3, 0, 0, 0),
        Padding = new Thickness(10, 8),
        Margin = new Thickness(0, 6, 0, 8),
        Child = new TextBlock
        {
            Text = "💡 " + text, Foreground = FindBrush("TextPrimaryBrush"), FontSize = 12,
            TextWrapping = TextWrapping.Wrap, LineHeight = 18
        }
    };
}
