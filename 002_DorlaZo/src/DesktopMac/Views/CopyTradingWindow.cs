/*
 * Builds the window's view model from the ApiService in App.Services, binds it as DataContext, and
 * starts its load when the window opens.
 */
using Avalonia.Controls;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.DesktopMac.Views;

public partial class CopyTradingWindow : Window
{
    public CopyTradingWindow()
    {
        InitializeComponent();
        var vm = new CopyTradingViewModel(App.Services.GetRequiredService<ApiService>());
        DataContext = vm;
        // Loading waits for Opened rather than running inside the constructor.
        Opened += async (_, _) => await vm.LoadAsync();
    }
}
