/*
 * Drives the desktop main window's view model against the broker server that ServerFixture runs,
 * after signing in through the login view model exactly as a user would. Each test starts with
 * SignInAsync to get a fresh MainViewModel with its hub connection and EA host. Chart, tick and
 * balance updates arrive asynchronously, so the tests poll with Until rather than asserting at
 * once.
 */
using BrokerServer;
using DorlaZo.Desktop.Models;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.Tests;

public class MainViewModelTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>Signs in the way the login window does and returns what it loaded.</summary>
    private async Task<(MainViewModel Main, Desktop.Services.SignalRService SignalR, Desktop.EA.ExpertAdvisorHost Host)> SignInAsync()
    {
        // Build wires the login view model to the same main view model, hub and EA host that are
        // returned, so signing in here fills the main window's state.
        var (login, main, _, signalR, host) = LoginViewModelTests.Build(server.BaseUrl);
        login.Login = Broker.DemoLogin.ToString();
        login.Password = Broker.DemoPassword;
        await login.SignInCommand.ExecuteAsync(null);
        // An empty ErrorMessage is the only sign that sign-in succeeded; every test relies on it.
        Assert.Equal("", login.ErrorMessage);
        return (main, signalR, host);
    }

    /// <summary>
    /// Polls the condition up to 100 times at 100 ms, about ten seconds in all, then asserts it
    /// once more so a timeout fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact]
    public async Task Filter_narrows_the_tabs_and_clear_restores_them()
    {
        var (main, _, _) = await SignInAsync();
        int all = main.AllPairTabs.Count;

        // The lowercase "jpy" still selects USDJPY, so the filter ignores case; only one tab is
        // expected to contain that text.
        main.PairFilter = "jpy";
        Assert.Equal(["USDJPY"], main.AllPairTabs.Select(t => t.Symbol));

        main.ClearPairFilterCommand.Execute(null);
        Assert.Equal(all, main.AllPairTabs.Count);
    }

    [Fact]
    public async Task Timeframe_button_reloads_the_chart_with_that_timeframe()
    {
        var (main, _, _) = await SignInAsync();
        // Waits for at least two bars, because the assertion below measures the gap between
        // Bars[0] and Bars[1].
        await Until(() => main.LeftChart.Bars.Count > 1);

        await main.SelectTabTimeframeCommand.ExecuteAsync("H4");

        Assert.Equal("H4", main.LeftChart.Timeframe);
        // With H4 the first two bars must be exactly four hours apart, which shows the bars were
        // reloaded and not only relabelled.
        Assert.Equal(TimeSpan.FromHours(4), main.LeftChart.Bars[1].Time - main.LeftChart.Bars[0].Time);
    }

    [Fact]
    public async Task Ticks_move_the_last_candle()
    {
        var (main, _, _) = await SignInAsync();
        await Until(() => main.LeftChart.Bars.Count > 1);
        // Holds the bar object itself, so the wait below passes either when a new bar replaces it
        // or when a tick changes its close.
        var last = main.LeftChart.Bars[^1];
        double close = last.Close;

        await Until(() => main.LeftChart.Bars[^1] != last || last.Close != close);
        // Whichever way it moved, the tracked candle's close must stay between its own low and
        // high.
        Assert.InRange(last.Close, last.Low, last.High);
    }

    [Fact]
    public async Task Balance_follows_a_closed_order()
    {
        var (main, signalR, _) = await SignInAsync();
        await Until(() => main.CurrentBalance > 0);
        double before = main.CurrentBalance;

        // Next subscribes to OrderUpdated, places the order and returns the first update whose
        // comment matches, so the ticket is known before closing.
        var opened = await ServerFixture.Next<Order>(h => signalR.OrderUpdated += h, h => signalR.OrderUpdated -= h,
            o => o.Comment == "balance test",
            () => signalR.PlaceOrderAsync(new PlaceOrderRequest { Symbol = "EURUSD", Type = "Buy", Lots = 1, Comment = "balance test" }));
        await signalR.CloseOrderAsync(opened.Ticket, 0);

        await Until(() => main.CurrentBalance != before);
        // The view model's balance must match the broker's account record to two decimal places.
        Assert.Equal(server.Broker.Account(Broker.DemoLogin).Balance, main.CurrentBalance, 2);
    }

    [Fact]
    public async Task Attach_runs_an_EA_on_the_active_chart_until_detached()
    {
        var (main, _, host) = await SignInAsync();

        await main.AttachToActiveChartCommand.ExecuteAsync(null);

        var ea = Assert.Single(host.AttachedList);
        Assert.Equal((main.LeftChart.Symbol, main.LeftChart.Timeframe), (ea.Symbol, ea.Timeframe));
        // The status ends in " 0 ticks" until the attached EA has handled a tick, so this waits
        // for the first tick to reach it.
        await Until(() => !main.MT4Status.EndsWith(" 0 ticks"));
        Assert.StartsWith(ea.Name, main.MT4Status);

        await main.DetachChartCommand.ExecuteAsync(null);

        Assert.Empty(host.AttachedList);
        // Detaching empties the host and puts the status back to its text for no attached EA.
        Assert.Equal("No EA attached", main.MT4Status);
    }
}
