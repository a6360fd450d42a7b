using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>Brushes for EA Studio's console and watch rows.</summary>
public static class EaStudioConverters
{
    private static readonly IBrush Red = new SolidColorBrush(Color.Parse("#EF4444"));
    private static readonly IBrush Amber = new SolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush Blue = new SolidColorBrush(Color.Parse("#60A5FA"));
    private static readonly IBrush Text = new SolidColorBrush(Color.Parse("#E2E8F0"));

    /// <summary>Console level → colour: errors red, warnings amber, anything else muted blue.</summary>
    public static readonly IValueConverter LogLevel = new FuncValueConverter<string?, IBrush>(level =>
        (level ?? "").ToLowerInvariant() switch
        {
            "error" => Red,
            "warning" or "warn" => Amber,
            _ => Blue,
        });

    /// <summary>A watch whose expression failed shows its message in red.</summary>
    public static readonly IValueConverter WatchError = new FuncValueConverter<bool, IBrush>(error =>
        error ? Red : Text);
}
