using DorlaZo.Desktop.EA;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.Tests;

/// <summary>The EA manager's and the chart window's view models against the stand-in broker.</summary>
public class EaWindowTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private async Task<EAViewModel> EaWindow()
    {
        var vm = new EAViewModel(new ExpertAdvisorHost(server.SignalR, server.Api), server.Api);
        await vm.LoadAsync();
        vm.SelectedSymbol = "EURUSD";
        return vm;
    }

    [Fact]
    public async Task AttachesAndDetachesTheMaCrossover()
    {
        var vm = await EaWindow();
        vm.SelectedTimeframe = "M1";
        await vm.AttachCommand.ExecuteAsync(null);
        var attached = Assert.Single(vm.AttachedEAs);
        Assert.Equal(("MA Crossover", "EURUSD", "M1"), (attached.Name, attached.Symbol, attached.Timeframe));

        await vm.DetachCommand.ExecuteAsync(attached);
        Assert.Empty(vm.AttachedEAs);
    }

    [Fact]
    public async Task RefusesAFastPeriodNotBelowTheSlowOneAndZeroLots()
    {
        var vm = await EaWindow();
        (vm.FastMaPeriod, vm.SlowMaPeriod) = (21, 21);
        await vm.AttachCommand.ExecuteAsync(null);
        Assert.Contains("fast", vm.StatusText);
        (vm.FastMaPeriod, vm.Lots) = (9, 0);
        await vm.RunBacktestCommand.ExecuteAsync(null);
        Assert.Contains("Lots", vm.StatusText);
        Assert.Empty(vm.AttachedEAs);
        Assert.Equal("", vm.BacktestReport);
    }

    [Fact]
    public async Task BacktestsOnTheLast500Bars()
    {
        var vm = await EaWindow();
        (vm.FastMaPeriod, vm.SlowMaPeriod) = (2, 5);
        await vm.RunBacktestCommand.ExecuteAsync(null);
        Assert.StartsWith("MA Crossover on EURUSD M5, last 500 bars", vm.BacktestReport);
        Assert.Contains("Balance: 10000.00 -> ", vm.BacktestReport);
        Assert.Contains("open ", vm.BacktestReport);
        Assert.False(vm.IsBacktesting);
    }

    [Fact]
    public async Task ChartTypesGoThroughChartTransforms()
    {
        var vm = new ChartViewModel(server.Api, server.SignalR, "EURUSD", "H1");
        await vm.LoadAsync();
        Assert.Equal("EURUSD, H1", vm.Title);
        var bars = vm.Bars;
        Assert.Equal(bars.Count, vm.Candles.Count);
        int redraws = 0;
        vm.BarsChanged += () => redraws++;

        vm.ChartType = "Heikin-Ashi";
        var ha = vm.Candles;
        Assert.Equal((bars[0].Open + bars[0].High + bars[0].Low + bars[0].Close) / 4, ha[0].Close, 10);
        Assert.Equal((ha[0].Open + ha[0].Close) / 2, ha[1].Open, 10);

        vm.ChartType = "Renko";
        var bricks = vm.Candles;
        Assert.NotEmpty(bricks);
        double size = Math.Abs(bricks[0].Close - bricks[0].Open);
        Assert.All(bricks, b => Assert.Equal(size, Math.Abs(b.Close - b.Open), 10));
        Assert.Equal(2, redraws);
    }
}
