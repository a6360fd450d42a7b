/*
 * Builds the copy-trading subscription list's row in code rather than markup: the static template
 * calls BuildSubscriptionItem to produce one row control per item, and the list sets each row's
 * DataContext to its subscription item. The text bindings read MasterName, ModeText and StatusText
 * from that item. The button reaches past the item to the list's own DataContext for
 * UnsubscribeCommand and passes the item back as the parameter. Colours come from named resources,
 * so they follow the theme rather than being fixed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using DorlaZo.DesktopMac.Services;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

public partial class CopyTradingWindow : Window
{
    /// <summary>
    /// The subscription list's row template.
    /// </summary>
    public static FuncDataTemplate<object> SubscriptionItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildSubscriptionItem());

    /// <summary>
    /// Each call returns a new control tree, so rows share no controls; only the bindings tie a row
    /// to its item.
    /// </summary>
    private static Control BuildSubscriptionItem()
    {
        var unsubscribeButton = new Button
        {
            Content = "Unsubscribe",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 10,
            Foreground = Brushes.White
        };
        // This dock side takes effect because the button is added to the DockPanel before the info
        // panel. The last child fills whatever space is left.
        DockPanel.SetDock(unsubscribeButton, Dock.Right);
        // Resource observables resolve the brush from the control's place in the tree and push a
        // new value if that resource changes.
        unsubscribeButton.Bind(TemplatedControl.BackgroundProperty, unsubscribeButton.GetResourceObservable("SellBrush"));
        // The row's DataContext is the subscription item, so the command is looked up on the
        // nearest ItemsControl's DataContext instead.
        unsubscribeButton.Bind(Button.CommandProperty, new Binding("DataContext.UnsubscribeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A path-less binding yields the whole DataContext, so the command receives the
        // subscription item itself.
        unsubscribeButton.Bind(Button.CommandParameterProperty, new Binding());

        var nameText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("MasterName"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimaryBrush"));

        var modeText = new TextBlock
        {
            FontSize = 10
        };
        modeText.Bind(TextBlock.TextProperty, new Binding("ModeText"));
        modeText.Bind(TextBlock.ForegroundProperty, modeText.GetResourceObservable("TextSecondaryBrush"));

        var statusText = new TextBlock
        {
            FontSize = 10,
            Margin = new Thickness(10, 0, 0, 0)
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("AccentBrush"));

        var detailPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        detailPanel.Children.Add(modeText);
        detailPanel.Children.Add(statusText);

        var infoPanel = new StackPanel();
        infoPanel.Children.Add(nameText);
        infoPanel.Children.Add(detailPanel);

        var dockPanel = new DockPanel();
        // Order matters: the button docks right first, then infoPanel, added last, fills the
        // remaining left side.
        dockPanel.Children.Add(unsubscribeButton);
        dockPanel.Children.Add(infoPanel);

        var border = new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = dockPanel
        };
        // Only the bottom edge is one unit thick, giving a divider line between rows.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));

        return border;
    }
}
