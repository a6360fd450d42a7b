using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.Desktop.EA;

namespace DorlaZo.DesktopMac.Views;

/// <summary>
/// Algorithmic trading (EA) manager window, dark theme.
/// Attached EAs table (Detach) at the top, Attach New EA form in the middle, Strategy Tester on the right.
/// </summary>
public partial class EAWindow : Window
{
    /// <summary>
    /// Caller sets DataContext to an EAViewModel; the compiled bindings expect that type.
    /// </summary>
    public EAWindow()
    {
        InitializeComponent();
        Opened += async (_, _) => await ((EAViewModel)DataContext!).LoadAsync();
    }
}
