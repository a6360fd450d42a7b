/*
 * Covers the tool windows' view models, hosted EAs, PAMM funds, copy trading and custom
 * indicators, all talking to the server through ServerFixture's API client. Each test loads its
 * view model, checks that invalid input is refused through the status text, then does the real
 * action and confirms it both in the view model's collections and by asking the server directly.
 * Hosted EA instances are looked up again by Id after each command, since the list is refreshed
 * after each call.
 */
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.Tests;

public class ToolViewModelTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task HostedEaDeploysStartsJournalsStopsAndIsRemoved()
    {
        // Saves an EA whose init prints "hello" and whose deinit prints "bye", so the journal
        // shows when it starts and when it stops.
        await new EaStudioApi(server.Api).SaveAsync(null, "Greeter", """
            int init() { Print("hello"); return 0; }
            int deinit() { Print("bye"); return 0; }
            """);
        var vm = new HostedEaViewModel(server.Api);
        await vm.LoadAsync();
        vm.SelectedEa = vm.EaOptions.Single(e => e.Name == "Greeter");
        // The lowercase symbol comes back uppercased in the Chart text, with H1 as the timeframe.
        vm.Symbol = "eurusd";
        await vm.DeployCommand.ExecuteAsync(null);
        var h = Assert.Single(vm.Instances, i => i.EaName == "Greeter");
        Assert.Equal("EURUSD H1", h.Chart);

        await vm.ResumeCommand.ExecuteAsync(h);
        // The list is refreshed after each command, so the instance is read again by Id to see its
        // new state.
        h = vm.Instances.Single(i => i.Id == h.Id);
        Assert.Equal("Running", h.State);
        // Opening the journal also selects the instance; after a resume it holds init's "hello".
        await vm.JournalCommand.ExecuteAsync(h);
        Assert.Equal(h, vm.SelectedInstance);
        Assert.Contains(vm.Journal, l => l.EndsWith("hello"));

        await vm.PauseCommand.ExecuteAsync(h);
        // Pausing runs deinit, whose "bye" then becomes the journal's last line.
        h = vm.Instances.Single(i => i.Id == h.Id);
        Assert.Equal("Stopped", h.State);
        // The journal asks only for lines past the last one it shows.
        await vm.JournalCommand.ExecuteAsync(h);
        // "hello" still appears once, so fetching the lines past the last one shown did not add it
        // again.
        Assert.Single(vm.Journal, l => l.EndsWith("hello"));
        Assert.EndsWith("bye", vm.Journal[^1]);

        await vm.RemoveCommand.ExecuteAsync(h);
        Assert.DoesNotContain(vm.Instances, i => i.Id == h.Id);
        // Removal must reach the server as well as the local list.
        Assert.DoesNotContain(await server.Api.GetHostedEasAsync(), i => i.Id == h.Id);
    }

    [Fact]
    public async Task DeployWithoutEaOrSymbolIsRefused()
    {
        // Saving "Idle" makes sure EaOptions has at least one entry for the second attempt.
        await new EaStudioApi(server.Api).SaveAsync(null, "Idle", "int start() { return 0; }");
        var vm = new HostedEaViewModel(server.Api);
        await vm.LoadAsync();
        // The server's instance count before both attempts; it must stay the same, as neither may
        // deploy.
        int before = (await server.Api.GetHostedEasAsync()).Length;
        vm.SelectedEa = null;
        await vm.DeployCommand.ExecuteAsync(null);
        Assert.StartsWith("Choose an EA", vm.Status);
        vm.SelectedEa = vm.EaOptions[0];
        // A whitespace-only symbol counts as missing, giving the same status as no EA.
        vm.Symbol = " ";
        await vm.DeployCommand.ExecuteAsync(null);
        Assert.StartsWith("Choose an EA", vm.Status);
        Assert.Equal(before, (await server.Api.GetHostedEasAsync()).Length);
    }

    [Fact]
    public async Task PammInvestmentAppearsAndWithdrawsBack()
    {
        var vm = new PammViewModel(server.Api);
        await vm.LoadAsync();
        var fund = vm.Funds[1];
        vm.InvestmentAmount = null;
        // A null amount is refused by a status message, and no investor row appears for the fund.
        await vm.InvestCommand.ExecuteAsync(fund);
        Assert.StartsWith("Enter an amount above 0", vm.Status);
        Assert.DoesNotContain(vm.MyInvestors, i => i.FundId == fund.Id);

        vm.InvestmentAmount = 2500;
        await vm.InvestCommand.ExecuteAsync(fund);
        // One open investor row for this fund, holding the full 2500 invested.
        var mine = Assert.Single(vm.MyInvestors, i => i.FundId == fund.Id && i.IsOpen);
        Assert.Equal(2500, mine.Allocated);

        await vm.WithdrawCommand.ExecuteAsync(mine);
        // After withdrawing, no open row remains for the fund.
        Assert.DoesNotContain(vm.MyInvestors, i => i.FundId == fund.Id && i.IsOpen);
    }

    [Fact]
    public async Task CopyingATraderListsTheSubscriptionAndStoppingRemovesIt()
    {
        var vm = new CopyTradingViewModel(server.Api);
        await vm.LoadAsync();
        // Subscribing with no trader selected gives a status starting with the warning sign and
        // adds nothing.
        await vm.Subscribe();
        Assert.StartsWith("⚠", vm.Status);
        Assert.Empty(vm.Subscriptions);

        vm.SelectedTrader = vm.Traders[0];
        // The multiplier steps up by 0.5 to the 1.5 asserted below.
        vm.AdjustMultiplier("0.5");
        await vm.Subscribe();
        var sub = Assert.Single(vm.Subscriptions);
        // The subscription carries the trader's login as TraderTicket and their display name.
        Assert.Equal((vm.Traders[0].login, vm.Traders[0].displayName, 1.5), (sub.TraderTicket, sub.TraderName, sub.Multiplier));

        await vm.Unsubscribe(sub.SubscriptionId);
        Assert.Empty(vm.Subscriptions);
        // The server holds no subscriptions afterwards, so the unsubscribe reached it.
        Assert.Empty(await server.Api.GetCopySubscriptionsAsync());
    }

    [Fact]
    public async Task SavedLeaderProfileReadsBack()
    {
        var vm = new CopyTradingViewModel(server.Api);
        await vm.LoadAsync();
        Assert.False(vm.IsRegistered);
        (vm.DisplayName, vm.TraderDescription, vm.ListedPublicly) = ("Tester", "Trend days only", false);
        // The two threshold steps end at 0.5, read back as CommissionPercent.
        vm.AdjustThreshold("-0.5");
        vm.AdjustThreshold("0.5");
        await vm.SaveProfile();

        // A second view model loads the saved profile from the server, so the checks show what was
        // stored, not what was typed.
        var again = new CopyTradingViewModel(server.Api);
        await again.LoadAsync();
        Assert.Equal((true, "Tester", "Trend days only", 0.5, false),
            (again.IsRegistered, again.DisplayName, again.TraderDescription, again.CommissionPercent, again.ListedPublicly));
        await again.UnregisterTrader();
        Assert.False(again.IsRegistered);
        Assert.False((await server.Api.GetMyLeaderProfileAsync())!.IsRegistered);
    }

    [Fact]
    public async Task IndicatorCompilesRunsDrawsSavesAndDeletes()
    {
        var vm = new CustomIndicatorViewModel(server.Api);
        await vm.LoadAsync();
        (vm.Name, vm.Bars, vm.Source) = ("Closes", 30, "int start() { x = ; }");
        await vm.CompileCommand.ExecuteAsync(null);
        Assert.StartsWith("line 1, col", vm.Status);

        vm.Source = "int start() { SetIndexValue(0, Close[0]); return 0; }";
        await vm.CompileCommand.ExecuteAsync(null);
        Assert.Equal("Compiled OK", vm.Status);
        CustomIndicatorRunResult? drawn = null;
        // PlotRequested hands over the run result that the chart would draw.
        vm.PlotRequested += r => drawn = r;
        await vm.RunCommand.ExecuteAsync(null);
        // One plot with a value at every point, since the source sets index 0 to the close on each
        // bar.
        Assert.All(Assert.Single(drawn!.Plots).Points, p => Assert.NotNull(p.Value));
        // The number of points equals the 30 bars asked for.
        Assert.Equal(30, drawn.Plots[0].Points.Length);

        await vm.SaveCommand.ExecuteAsync(null);
        var saved = Assert.Single(vm.Indicators, i => i.Name == "Closes");
        await vm.DeleteCommand.ExecuteAsync(saved);
        Assert.DoesNotContain(await server.Api.ListCustomIndicatorsAsync(), i => i.Name == "Closes");
    }
}
