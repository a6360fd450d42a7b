/*
 * Builds two code-only row templates for the EA Studio window's lists, a four-column console line
 * and a one-column text line, and keeps the window in step with the main view model. The
 * constructor that takes the main view model copies its current symbol and timeframe into this
 * window's view model. It then forwards the main view model's change events while the window is
 * open. The helpers MonoText and ApplyBrush make monospaced text blocks bound to a property path,
 * with a foreground taken from a theme resource.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

/// <summary>
/// EA Studio window. Follows the main window's symbol and timeframe and shows
/// the console log lines.
/// </summary>
public partial class EaStudioWindow : Window
{
    private const string MonoFont = "Menlo,Consolas";

    /// <summary>
    /// Console row: time, sequence number, level (coloured) and message.
    /// </summary>
    internal static readonly FuncDataTemplate<object> ConsoleLineTemplate = new((_, _) =>
    {
        // Time, sequence and level get fixed widths of 64, 40 and 58; the message takes the
        // remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("64,40,58,*") };

        var time = MonoText("Time", 10d, 0);
        // Binds Text again with a format, so a time shows as 14:05:09 with no date.
        time.Bind(TextBlock.TextProperty, new Binding("Time") { StringFormat = "{0:HH:mm:ss}" });
        ApplyBrush(time, "TextMutedBrush");
        grid.Children.Add(time);

        var sequence = MonoText("Sequence", 10d, 1);
        // A sequence of 42 is shown as "#42".
        sequence.Bind(TextBlock.TextProperty, new Binding("Sequence") { StringFormat = "#{0}" });
        ApplyBrush(sequence, "TextMutedBrush");
        grid.Children.Add(sequence);

        var level = MonoText("Level", 10d, 2);
        level.FontWeight = FontWeight.Bold;
        // The level's colour comes from a converter applied to the Level value, not from a theme
        // brush.
        level.Bind(TextBlock.ForegroundProperty, new Binding("Level") { Converter = EaStudioConverters.LogLevel });
        grid.Children.Add(level);

        var message = MonoText("Message", 11d, 3);
        // Long messages wrap inside the star column, so the row grows taller instead of wider.
        message.TextWrapping = TextWrapping.Wrap;
        ApplyBrush(message, "TextPrimaryBrush");
        grid.Children.Add(message);

        return grid;
    });

    /// <summary>
    /// Single-line text row.
    /// </summary>
    internal static readonly FuncDataTemplate<object> TextLineTemplate = new((_, _) =>
    {
        var text = new TextBlock
        {
            FontFamily = new FontFamily(MonoFont),
            FontSize = 11d,
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        ApplyBrush(text, "TextPrimaryBrush");
        return text;
    });

    public EaStudioWindow(MainViewModel main) : this()
    {
        // The main view model's values are copied only when the data context is an
        // EaStudioViewModel; otherwise nothing is synced.
        if (DataContext is EaStudioViewModel vm)
        {
            vm.SyncSymbol(main.Symbol);
            vm.SyncTimeframe(main.Timeframe);
        }
        // The handlers are kept in locals so that Closed removes the same delegate instances that
        // Opened added.
        EventHandler<string> onTimeframe = (_, timeframe) =>
        {
            if (DataContext is EaStudioViewModel inner)
                inner.SyncTimeframe(timeframe);
        };
        EventHandler<string> onSymbol = (_, symbol) =>
        {
            if (DataContext is EaStudioViewModel inner)
                inner.SyncSymbol(symbol);
        };
        // Main window events are only hooked once the window has opened, and let go when it closes.
        Opened += (_, _) => { main.TimeframeChanged += onTimeframe; main.SymbolChanged += onSymbol; };
        Closed += (_, _) => { main.TimeframeChanged -= onTimeframe; main.SymbolChanged -= onSymbol; };
    }

    /// <summary>
    /// Places the block in the given grid column and binds its Text to the given path on the row
    /// item.
    /// </summary>
    private static TextBlock MonoText(string path, double fontSize, int column)
    {
        var text = new TextBlock
        {
            FontFamily = new FontFamily(MonoFont),
            FontSize = fontSize,
        };
        Grid.SetColumn(text, column);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static void ApplyBrush(TextBlock text, string resourceKey)
    {
        // A resource observable reports later changes to the resource, so the colour follows theme
        // switches.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(resourceKey));
    }
}
