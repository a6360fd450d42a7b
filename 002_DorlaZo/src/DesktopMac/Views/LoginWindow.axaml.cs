using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using DorlaZo.DesktopMac.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.DesktopMac.Views;

/// <summary>
/// Sign-in window. Once its view model reports a session, the main window takes over as the
/// lifetime's main window and this one closes.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is LoginViewModel vm) vm.SignedIn += OpenMainWindow;
        };
    }

    private void OpenMainWindow()
    {
        if (DataContext is LoginViewModel vm) vm.SignedIn -= OpenMainWindow;
        var main = new MainWindow { DataContext = App.Services.GetRequiredService<MainViewModel>() };
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = main;
        main.Show();
        Close();
    }
}
