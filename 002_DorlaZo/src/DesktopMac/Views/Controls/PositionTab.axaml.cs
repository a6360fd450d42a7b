using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.DesktopMac.ViewModels.Controlls;

namespace DorlaZo.DesktopMac.Views.Controls
{
    /// <summary>
    /// PositionTab UserControl - Code Behind
    /// </summary>
    public partial class PositionTab : UserControl
    {
        public PositionTab()
        {
            InitializeComponent();
        }
    }
}
