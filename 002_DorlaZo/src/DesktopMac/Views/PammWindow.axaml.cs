/*
 * Binds the window to a PammViewModel built from the app's registered ApiService, then starts its
 * data load when the window opens.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.DesktopMac.Views;

public partial class PammWindow : Window
{
    public PammWindow()
    {
        InitializeComponent();
        var vm = new PammViewModel(App.Services.GetRequiredService<ApiService>());
        DataContext = vm;
        // Loading starts on Opened, not in the constructor, so data is fetched only once the
        // window is shown.
        Opened += async (_, _) => await vm.LoadAsync();
    }
}
