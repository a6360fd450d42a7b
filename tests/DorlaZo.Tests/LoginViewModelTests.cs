/*
 * Signs in through LoginViewModel against the fixture's server. The demo account must reach
 * MainViewModel with its tabs and balance loaded. A wrong password must leave error text and no
 * token, and an empty or non-numeric field must be refused before any request.
 */
using BrokerServer;
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.Tests;

public class LoginViewModelTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>The sign-in view model as App's container builds it, aimed at the stand-in.</summary>
    internal static (LoginViewModel Login, MainViewModel Main, ApiService Api, SignalRService SignalR, ExpertAdvisorHost Host) Build(string baseUrl)
    {
        // Each call builds a fresh set of services, so tests share no token or connection.
        var api = new ApiService();
        var signalR = new SignalRService(api);
        var host = new ExpertAdvisorHost(signalR, api);
        var main = new MainViewModel(api, signalR, host);
        return (new LoginViewModel(api, signalR, main) { Server = baseUrl }, main, api, signalR, host);
    }

    [Fact]
    public async Task Demo_account_signs_in_and_loads_the_main_view_model()
    {
        var (login, main, api, _, _) = Build(server.BaseUrl);
        bool signedIn = false;
        login.SignedIn += () => signedIn = true;
        // The demo credentials come from the Broker class, so the test follows whatever account
        // the server seeds.
        login.Login = Broker.DemoLogin.ToString();
        login.Password = Broker.DemoPassword;

        await login.SignInCommand.ExecuteAsync(null);

        Assert.True(signedIn, login.ErrorMessage);
        Assert.NotNull(api.AccessToken);
        // One pair tab per symbol the server lists, and the demo's balance of 10,000.
        Assert.Equal(server.Broker.Symbols.Count, main.AllPairTabs.Count);
        Assert.Equal(10_000, main.CurrentBalance);
        // IsBusy must be reset once sign-in finishes.
        Assert.False(login.IsBusy);
    }

    [Fact]
    public async Task Wrong_password_shows_the_refusal_and_stays()
    {
        var (login, _, api, _, _) = Build(server.BaseUrl);
        bool signedIn = false;
        login.SignedIn += () => signedIn = true;
        login.Login = Broker.DemoLogin.ToString();
        login.Password = "wrong";

        await login.SignInCommand.ExecuteAsync(null);

        Assert.False(signedIn);
        // The server's refusal reaches ErrorMessage, and no token is stored.
        Assert.Contains("Invalid login or password", login.ErrorMessage);
        Assert.Null(api.AccessToken);
    }

    [Theory]
    [InlineData("", "demo")]
    [InlineData("10001", "")]
    [InlineData("ten", "demo")]
    public async Task Empty_or_non_numeric_field_is_refused_without_a_call(string account, string password)
    {
        var (login, _, api, _, _) = Build(server.BaseUrl);
        login.Login = account;
        login.Password = password;

        await login.SignInCommand.ExecuteAsync(null);

        Assert.NotEqual("", login.ErrorMessage);
        Assert.NotEqual(server.BaseUrl, api.BaseUrl); // SetBaseUrl, the first call, never ran
        Assert.Null(api.AccessToken);
    }
}
