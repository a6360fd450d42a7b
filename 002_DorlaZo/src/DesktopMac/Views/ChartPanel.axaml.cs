using Avalonia.Controls;

namespace DorlaZo.DesktopMac.Views;

/// <summary>A chart with its chart-type choice; the DataContext is a ChartViewModel.</summary>
public partial class ChartPanel : UserControl
{
    public ChartPanel()
    {
        InitializeComponent();
    }
}
