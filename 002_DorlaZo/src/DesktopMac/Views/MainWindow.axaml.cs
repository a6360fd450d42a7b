/*
 * Builds, in code, the clickable entries of the indicator and robot lists: each entry is a flat,
 * left-aligned button holding an emoji icon and a text label. The button's command is bound
 * through the DataContext of the nearest ancestor of a chosen type, and its parameter and label
 * text are bound to the entry's own data item.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using DorlaZo.DesktopMac.ViewModels;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Collections;
using Avalonia.Controls.Presenters;
using ScottPlot;
using ScottPlot.Avalonia;
using Color = ScottPlot.Color;
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.DesktopMac.Services;
using ScottPlot.Plottables;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Threading;
using static DorlaZo.DesktopMac.ViewModels.MainViewModel;
using Microsoft.AspNetCore.SignalR.Client;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Grid = Avalonia.Controls.Grid;
using Border = Avalonia.Controls.Border;
using System.Text.Json.Serialization;    
using System.Net.Sockets;




namespace DorlaZo.DesktopMac.Views;

public partial class MainWindow : Window
{
    // Entry of an indicator list; the command comes from the surrounding items control.
    private Button BuildIndicatorItemButton()
    {
        // Unlike robot entries, the command is looked up on the nearest enclosing ItemsControl,
        // with a smaller icon (9) and padding 28.
        return BuildListItemButton(typeof(ItemsControl), "SelectIndicatorCommand", "📊", 9, 28);
    }

    // Nested robot entry; the command comes from the window's view model.
    private Button BuildNestedExpertItemButton()
    {
        // Padding 28 versus 20 for top-level entries indents nested robots further.
        return BuildListItemButton(typeof(Window), "SelectExpertCommand", "🤖", 10, 28);
    }

    // Top-level robot entry; the command comes from the window's view model.
    private Button BuildExpertItemButton()
    {
        return BuildListItemButton(typeof(Window), "SelectExpertCommand", "🤖", 10, 20);
    }

    /// <summary>
    /// horizontalPadding is applied to both left and right, while top and bottom padding stay at 2.
    /// </summary>
    private Button BuildListItemButton(Type commandSourceType, string commandName, string icon, double iconSize, double horizontalPadding)
    {
        var button = new Button
        {
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(horizontalPadding, 2, horizontalPadding, 2),
            MinHeight = 20
        };

        // For "SelectExpertCommand" the path becomes "DataContext.SelectExpertCommand", resolved
        // on the first ancestor whose type matches commandSourceType.
        button.Bind(Button.CommandProperty, new Avalonia.Data.Binding("DataContext." + commandName)
        {
            RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
            {
                AncestorType = commandSourceType
            }
        });
        // A binding with no path takes the button's own DataContext, so the clicked list item is
        // passed to the command.
        button.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding());

        var content = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6
        };

        content.Children.Add(new TextBlock
        {
            Text = icon,
            FontSize = iconSize,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        });

        var label = new TextBlock { FontSize = 11 };
        // A pathless binding shows the data item itself as the label text.
        label.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding());
        // If the resource is absent or is not a brush, the label keeps its default foreground.
        if (this.TryFindResource("TextPrimaryBrush", out var brush) && brush is Avalonia.Media.IBrush primaryBrush)
        {
            label.Foreground = primaryBrush;
        }
        content.Children.Add(label);

        button.Content = content;
        return button;
    }
}
