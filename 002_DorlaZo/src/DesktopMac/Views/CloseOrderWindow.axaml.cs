using Avalonia;
using Avalonia.Controls;

namespace DorlaZo.DesktopMac.Views;

public partial class CloseOrderWindow : Window
{
    public CloseOrderWindow()
    {
        // Loads the XAML layout, whose compiled bindings expect a CloseOrderViewModel DataContext.
        InitializeComponent();
    }
}
