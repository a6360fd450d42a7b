using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

/// <summary>A window that opens a plain chart on its own.</summary>
public partial class ChartWindow : Window
{
    public ChartWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the XAML loads before the view model is set.
    /// </summary>
    public ChartWindow(ChartViewModel vm) : this()
    {
        // The window title and ChartPanel bind to this.
        DataContext = vm;
    }
}
