/*
 * Builds the main window by loading its Avalonia XAML markup through InitializeComponent, and does
 * nothing else.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.DesktopMac.Views.Charts;

namespace DorlaZo.DesktopMac.Views
{
    /// <summary>
    /// MainWindow - Code Behind
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
