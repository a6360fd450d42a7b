/*
 * Builds the window, gives it a view model that gets ApiService from the app's service container,
 * and starts loading once the window opens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

public partial class HostedEaWindow : Window
{
    public HostedEaWindow()
    {
        InitializeComponent();
        var vm = new HostedEaViewModel(App.Services.GetRequiredService<ApiService>());
        DataContext = vm;
        // Loading waits for the Opened event, so the constructor returns without awaiting it.
        Opened += async (_, _) => await vm.LoadAsync();
    }
}
