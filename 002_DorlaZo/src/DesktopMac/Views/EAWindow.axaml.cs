using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.Desktop.EA;

namespace DorlaZo.DesktopMac.Views;

/// <summary>
/// 算法交易 (EA) 管理窗口, 暗色主题.
/// 顶部 Attached EAs 表 (Detach), 中部 Attach New EA 表单, 右侧 Strategy Tester.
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
