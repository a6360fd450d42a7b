/*
 * Builds, in code, the clickable row shown for one symbol item, with the symbol in bold and its
 * description beside it. Text bindings read Symbol and Description from the row's own data
 * context, while the click runs SelectSymbolCommand from the window's data context with that row's
 * Symbol as parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

public partial class MainWindow : Window
{
    private Control BuildSymbolItemButton()
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 2, 6, 2)
        };
        // The button's own DataContext is the item, so the command path starts from the ancestor
        // Window; it resolves only once the button sits inside that window.
        button[!Button.CommandProperty] = new Binding("DataContext.SelectSymbolCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };
        // Clicking hands the item's Symbol to the command, not the whole item.
        button[!Button.CommandParameterProperty] = new Binding("Symbol");

        // The "Auto" column sizes to the symbol, and the "*" column gives the description only the
        // width that is left.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var symbolText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = this.FindResource("TextPrimaryBrush") as IBrush
        };
        Grid.SetColumn(symbolText, 0);
        symbolText[!TextBlock.TextProperty] = new Binding("Symbol");
        grid.Children.Add(symbolText);

        var descriptionText = new TextBlock
        {
            FontSize = 10,
            Foreground = this.FindResource("TextMutedBrush") as IBrush,
            Margin = new Thickness(8, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(descriptionText, 1);
        descriptionText[!TextBlock.TextProperty] = new Binding("Description");
        grid.Children.Add(descriptionText);

        button.Content = grid;
        return button;
    }
}
