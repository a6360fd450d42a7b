using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

/// <summary>일반 차트를 새 창에서 여는 Window.</summary>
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
