using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// Sign-in: server address, account login and password. A refused or unreachable sign-in leaves
/// its message in ErrorMessage; a successful one loads the main view model and raises SignedIn.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly SignalRService _signalR;
    private readonly MainViewModel _main;

    [ObservableProperty] private string _server;
    [ObservableProperty] private string _login = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isBusy;

    public event Action? SignedIn;

    public LoginViewModel(ApiService api, SignalRService signalR, MainViewModel main)
    {
        _api = api;
        _signalR = signalR;
        _main = main;
        _server = api.BaseUrl;
    }

    [RelayCommand]
    private async Task SignIn()
    {
        // Refused here, before any call goes out.
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Enter your account login and password.";
            return;
        }
        if (!long.TryParse(Login.Trim(), out var login))
        {
            ErrorMessage = "The account login is a number.";
            return;
        }

        IsBusy = true;
        ErrorMessage = "";
        try
        {
            _api.SetBaseUrl(Server);
            await _api.LoginAsync(login, Password, Server);
            await _signalR.ConnectAsync();
            await _main.LoadAsync(login);
            SignedIn?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
