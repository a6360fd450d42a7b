using Avalonia;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using DorlaZo.DesktopMac.ViewModels;
using DorlaZo.DesktopMac.ViewModels.Controlls;

namespace DorlaZo.DesktopMac.Views.Controls
{
    /// <summary>
    /// WindowTitleBar UserControl - Code Behind
    /// </summary>
    public partial class WindowTitleBar : UserControl
    {
        public static readonly StyledProperty<string?> TitleTextProperty =
            AvaloniaProperty.Register<WindowTitleBar, string?>(nameof(TitleText));
        public static readonly StyledProperty<ICommand?> MinimizeCommandProperty =
            AvaloniaProperty.Register<WindowTitleBar, ICommand?>(nameof(MinimizeCommand));
        public static readonly StyledProperty<ICommand?> MaximizeCommandProperty =
            AvaloniaProperty.Register<WindowTitleBar, ICommand?>(nameof(MaximizeCommand));
        public static readonly StyledProperty<ICommand?> CloseCommandProperty =
            AvaloniaProperty.Register<WindowTitleBar, ICommand?>(nameof(CloseCommand));

        public string? TitleText { get => GetValue(TitleTextProperty); set => SetValue(TitleTextProperty, value); }
        public ICommand? MinimizeCommand { get => GetValue(MinimizeCommandProperty); set => SetValue(MinimizeCommandProperty, value); }
        public ICommand? MaximizeCommand { get => GetValue(MaximizeCommandProperty); set => SetValue(MaximizeCommandProperty, value); }
        public ICommand? CloseCommand { get => GetValue(CloseCommandProperty); set => SetValue(CloseCommandProperty, value); }

        public WindowTitleBar()
        {
            InitializeComponent();
        }

        private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;

        private void OnTitleBarDrag(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                HostWindow?.BeginMoveDrag(e);
        }

        // Each button hands its window to the command the window's view model binds.
        private void OnMinimizeClick(object? sender, RoutedEventArgs e) => MinimizeCommand?.Execute(HostWindow);
        private void OnMaximizeClick(object? sender, RoutedEventArgs e) => MaximizeCommand?.Execute(HostWindow);
        private void OnCloseClick(object? sender, RoutedEventArgs e) => CloseCommand?.Execute(HostWindow);
    }
}
