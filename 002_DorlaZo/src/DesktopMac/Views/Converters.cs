using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace DorlaZo.DesktopMac.Views;

public static class Converters
{
    /// <summary>
    /// Status text in the sell colour when it reports a failure (it starts with "⚠"), otherwise in
    /// the buy colour.
    /// </summary>
    public static readonly IValueConverter StatusBrush = new FuncValueConverter<string?, IBrush?>(s =>
        Application.Current?.FindResource(s?.StartsWith('⚠') == true ? "SellBrush" : "BuyBrush") as IBrush);
}
