using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

/// Create-order dialog.
/// Symbol / bid-ask / volume (stepper) / type / price / SL / TP /
/// advanced options (TIF / GTD expiry / guaranteed stop / bracket) /
/// comment + Sell / Buy / Place / Cancel.
public partial class OrderEntryWindow : Window
{
    /// <summary>
    /// DataContext is never set here; the compiled bindings expect an OrderEntryViewModel assigned
    /// by the opener.
    /// </summary>
    public OrderEntryWindow()
    {
        // Loads the AXAML layout; without it the window stays empty.
        InitializeComponent();
        Opened += async (_, _) =>
        {
            var vm = (OrderEntryViewModel)DataContext!;
            vm.Closed += Close;
            await vm.LoadAsync();
        };
    }
}
