using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.DesktopMac.ViewModels.Controlls;

namespace DorlaZo.DesktopMac.Views.Controls
{
    /// <summary>
    /// BalancePanel UserControl - Code Behind
    /// </summary>
    public partial class BalancePanel : UserControl
    {
        public BalancePanel()
        {
            InitializeComponent();
        }
    }
}
