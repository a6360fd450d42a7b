/*
 * Builds the symbol list's item view in code rather than in markup. Each realized item gets its
 * own button tree, whose bindings resolve against the item passed in as DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace DorlaZo.DesktopMac.Views;

public partial class EaStudioWindow : Window
{
    /// <summary>
    /// Item template for the symbol list: a flat, full-width button that runs
    /// the window view model's command with the item as parameter, showing the
    /// item's name above its muted, wrapped description.
    /// </summary>
    private IDataTemplate CreateSymbolItemTemplate()
    {
        // Both factory arguments are ignored, so a fresh control tree is built for every realized
        // item and gets its item only through the inherited DataContext.
        return new FuncDataTemplate<object>((_, _) => BuildSymbolItem());
    }

    private Control BuildSymbolItem()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 0),
            Padding = new Thickness(6, 4, 6, 4),
        };
        // Inside the item the DataContext is the symbol item, so the command is reached by walking
        // up to the enclosing ListBox and reading its DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.InsertSymbolCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
        });
        // An empty path binds to the DataContext itself, passing the whole item as parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var panel = new StackPanel();

        var title = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = this.FindResource("TextPrimaryBrush") as IBrush,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 9,
            TextWrapping = TextWrapping.Wrap,
            Foreground = this.FindResource("TextMutedBrush") as IBrush,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        panel.Children.Add(description);

        button.Content = panel;
        return button;
    }
}
