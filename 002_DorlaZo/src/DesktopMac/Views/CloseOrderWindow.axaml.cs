/*
 * Avalonia window bound to a CloseOrderViewModel that closes itself when the view model raises
 * Closed.
 */
using Avalonia;
using Avalonia.Controls;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

public partial class CloseOrderWindow : Window
{
    public CloseOrderWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the XAML loads before the view model is attached.
    /// </summary>
    public CloseOrderWindow(CloseOrderViewModel vm) : this()
    {
        DataContext = vm;
        vm.Closed += Close;
    }
}
