/*
 * Window bound to a supplied view model, closing itself whenever that view model raises Closed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

public partial class ModifyOrderWindow : Window
{
    public ModifyOrderWindow() { InitializeComponent(); }

    /// <summary>
    /// Chaining to this() loads the XAML before DataContext is set.
    /// </summary>
    public ModifyOrderWindow(ModifyOrderViewModel vm) : this()
    {
        DataContext = vm;
        vm.Closed += Close;
    }
}
