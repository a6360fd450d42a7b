/*
 * Builds two Avalonia views in code for use as item layouts: a two-line position row and a
 * notification card. Each text element binds by property name to whatever DataContext the control
 * receives. Colours are looked up from window resources through FindBrush when the control is
 * built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DorlaZo.DesktopMac.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns null when the key is missing or the resource is not a brush, which leaves that
    /// property unset. The brush is assigned once at build time, so later resource changes are not
    /// picked up.
    /// </summary>
    private IBrush? FindBrush(string key) => this.FindResource(key) as IBrush;

    private Control BuildPartialCloseRow()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0, 2, 0, 2)
        };

        var ticketText = new TextBlock();
        ticketText.Bind(TextBlock.TextProperty, new Binding("Ticket"));
        panel.Children.Add(ticketText);

        var parentText = new TextBlock();
        parentText.Bind(TextBlock.TextProperty, new Binding("ParentLabel"));
        // The parent label takes up layout space only while IsPartialClose is true, so ordinary
        // rows show a single line.
        parentText.Bind(Visual.IsVisibleProperty, new Binding("IsPartialClose"));
        parentText.FontSize = 10;
        parentText.Foreground = FindBrush("TextMutedBrush");
        ToolTip.SetTip(parentText, "Partial close of parent position");
        panel.Children.Add(parentText);

        return panel;
    }

    private Control BuildNotificationCard()
    {
        // A bottom-only 1-pixel border draws one divider between stacked cards instead of doubling
        // lines where two cards meet.
        var card = new Border
        {
            Background = FindBrush("BgSurfaceBrush"),
            BorderBrush = FindBrush("BorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 6, 14, 6)
        };

        var content = new StackPanel { Spacing = 3 };
        card.Child = content;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        content.Children.Add(header);

        var badge = new Border
        {
            Background = FindBrush("AccentBrush"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1)
        };
        header.Children.Add(badge);

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("Category"));
        badgeText.FontSize = 9;
        badgeText.FontWeight = FontWeight.Bold;
        badgeText.Foreground = Brushes.White;
        badge.Child = badgeText;

        var timeText = new TextBlock();
        // The format keeps minutes and drops seconds, so two notifications within the same minute
        // show the same time.
        timeText.Bind(TextBlock.TextProperty, new Binding("Timestamp") { StringFormat = "{0:yyyy-MM-dd HH:mm}" });
        timeText.FontSize = 10;
        timeText.Foreground = FindBrush("TextMutedBrush");
        header.Children.Add(timeText);

        var titleText = new TextBlock();
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.FontSize = 12;
        titleText.FontWeight = FontWeight.Bold;
        titleText.Foreground = FindBrush("TextPrimaryBrush");
        content.Children.Add(titleText);

        var messageText = new TextBlock();
        messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
        messageText.FontSize = 11;
        messageText.Foreground = FindBrush("TextPrimaryBrush");
        // Wrapping lets a long message make the card taller instead of clipping it sideways.
        messageText.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(messageText);

        return card;
    }
}
