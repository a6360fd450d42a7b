/*
 * Builds, in code, the view for one watch entry, with every text bound to properties of the
 * entry's data context. A two-column grid holds either a one-line flat row or an expander with
 * child lines, picked by IsExpandable so that only one of them shows. The narrow second column
 * holds a remove button that runs a command on the list that contains the entry. CreateWatchText
 * makes every bound monospace text block used here.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

public partial class EaStudioWindow : Window
{
    private Control BuildWatchItem()
    {
        // Column 1 is a fixed 18 wide for the remove button, and column 0 takes the rest of the
        // width.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,18") };

        // Plain value: expression, value and type on one line
        var flatRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(flatRow, 0);
        flatRow.Bind(Visual.IsVisibleProperty, new Binding("!IsExpandable"));

        var flatLabels = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(flatLabels, 0);
        flatLabels.Children.Add(CreateWatchText("Expression", 11, "TextSecondaryBrush"));
        // A null brush key leaves Foreground unset, so the HasError binding on the next line sets
        // the colour instead of a fixed brush.
        var flatValue = CreateWatchText("Value", 11, null);
        flatValue.Bind(TextBlock.ForegroundProperty, new Binding("HasError") { Converter = EaStudioConverters.WatchError });
        flatLabels.Children.Add(flatValue);
        flatRow.Children.Add(flatLabels);

        var flatType = CreateWatchText("TypeName", 10, "TextMutedBrush");
        Grid.SetColumn(flatType, 1);
        flatRow.Children.Add(flatType);
        root.Children.Add(flatRow);

        // Compound value: header line with expandable child lines
        var expander = new Expander
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        Grid.SetColumn(expander, 0);
        expander.Bind(Visual.IsVisibleProperty, new Binding("IsExpandable"));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(CreateWatchText("Expression", 11, "TextSecondaryBrush"));
        header.Children.Add(CreateWatchText("Value", 11, "TextPrimaryBrush"));
        header.Children.Add(CreateWatchText("TypeName", 10, "TextMutedBrush"));
        expander.Header = header;

        var childList = new ItemsControl
        {
            Margin = new Thickness(16, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildWatchChildItem())
        };
        childList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        expander.Content = childList;
        root.Children.Add(expander);

        var removeButton = new Button
        {
            Content = "✕",
            FontSize = 9,
            Padding = new Thickness(2, 0, 2, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = this.FindResource("TextMutedBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(removeButton, 1);
        // The button sits in root, not in childList, so the nearest ItemsControl ancestor is the
        // outer watch list, and its DataContext supplies RemoveWatchCommand.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveWatchCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A pathless Binding passes the current DataContext, the watch entry itself, as the
        // command parameter.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        root.Children.Add(removeButton);

        return root;
    }

    // One child line of an expanded watch, e.g. "[2] = 1.1"; "." binds the string itself.
    private Control BuildWatchChildItem() => CreateWatchText(".", 10, "TextSecondaryBrush");

    private TextBlock CreateWatchText(string path, double fontSize, string brushKey)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.FontFamily = new FontFamily(MonoFont);
        text.FontSize = fontSize;
        if (brushKey != null)
            text.Foreground = this.FindResource(brushKey) as IBrush;
        return text;
    }
}
