using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.DesktopMac.ViewModels.Controlls;

namespace DorlaZo.DesktopMac.Views.Controls
{
    /// <summary>
    /// PairNavigation UserControl - Code Behind
    /// </summary>
    public partial class PairNavigation : UserControl
    {
        public PairNavigation()
        {
            InitializeComponent();
        }
    }
}
