using BrokerServer;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.Tests;

public class ServerToolsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private static async Task<T> Until<T>(Func<Task<T>> get, Func<T, bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(100))
        {
            var v = await get();
            if (done(v) || DateTime.UtcNow > end) return v;
        }
    }

    [Fact]
    public async Task HostedEaDeploysStartsJournalsItsTradeAndStops()
    {
        var ea = await new EaStudioApi(server.Api).SaveAsync(null, "Once", """
            bool sent;
            int start() { Print("tick ", Bid); if (!sent) { OrderSend(Symbol(), OP_BUY, 0.1, Ask, 3, 0, 0, "hosted"); sent = true; } return 0; }
            int deinit() { Print("stopped"); return 0; }
            """);
        var h = await server.Api.CreateHostedEaAsync(new CreateHostedEaRequest { EaId = ea.Id, Symbol = "EURUSD", Timeframe = "M5" });
        Assert.Equal(("Once", "EURUSD M5", "Stopped"), (h!.EaName, h.Chart, h.State));

        Assert.Equal("Running", (await server.Api.StartHostedEaAsync(h.Id))!.State);
        var log = await Until(() => server.Api.GetHostedEaLogsAsync(h.Id), l => l.Count(x => x.Level == "PRINT") >= 2);
        Assert.StartsWith("tick 1.", log[0].Message);
        var trade = log.Single(l => l.Level == "TRADE");
        Assert.Contains("Buy 0.1 EURUSD", trade.Message);
        Assert.All(await server.Api.GetHostedEaLogsAsync(h.Id, trade.Sequence), l => Assert.True(l.Sequence > trade.Sequence));

        h = await server.Api.StopHostedEaAsync(h.Id);
        Assert.Equal(("Stopped", 1), (h!.State, h.Positions));
        Assert.Equal("stopped", (await server.Api.GetHostedEaLogsAsync(h.Id))[^1].Message);
        await server.Api.RemoveHostedEaAsync(h.Id);
        Assert.DoesNotContain(await server.Api.GetHostedEasAsync(), x => x.Id == h.Id);
    }

    [Fact]
    public async Task IndicatorRunReturnsItsPlotsBarByBar()
    {
        const string src = "int start() { SetIndexValue(0, iClose(NULL, 0, 0)); if (Bars >= 3) SetIndexValue(1, iMA(NULL, 0, 3, 0, 0, 0, 0)); return 0; }";
        Assert.True((await server.Api.CompileCustomIndicatorAsync(src))!.Success);
        var run = await server.Api.RunCustomIndicatorAsync(src, "EURUSD", "H4", 20, 2);
        var bars = await server.Api.GetBarsAsync("EURUSD", "H4", 20);

        Assert.Equal(2, run!.Plots.Count);
        // The newest bar is still moving, so only the closed ones are compared.
        for (int i = 0; i < 19; i++) Assert.Equal(bars[i].Close, run.Plots[0].Points[i].Value);
        Assert.Null(run.Plots[1].Points[1].Value);
        Assert.Equal((bars[0].Close + bars[1].Close + bars[2].Close) / 3, run.Plots[1].Points[2].Value!.Value, 9);

        var bad = await server.Api.CompileCustomIndicatorAsync("int start() { x = ; }");
        Assert.StartsWith("line 1, col", bad!.Message);
        await Assert.ThrowsAsync<Exception>(() => server.Api.RunCustomIndicatorAsync("int start() { x = ; }", "EURUSD", "H1", 10, 1));
    }

    [Fact]
    public async Task InvestThenWithdrawMovesTheBalanceAndMoreThanTheFreeMarginIsRefused()
    {
        double Balance(Account? a) => a!.Balance;
        double before = Balance(await server.Api.GetAccountAsync(Broker.DemoLogin));
        var inv = await server.Api.PammSubscribeAsync(2, 1000);
        Assert.Equal(before - 1000, Balance(await server.Api.GetAccountAsync(Broker.DemoLogin)), 2);
        Assert.Equal(1, (await server.Api.GetPammFundsAsync()).Single(f => f.Id == 2).Investors);

        var e = await Assert.ThrowsAsync<Exception>(() => server.Api.PammSubscribeAsync(2, 1e7));
        Assert.StartsWith("Not enough money", e.Message);

        var back = await server.Api.PammWithdrawAsync(2);
        Assert.False(back!.IsOpen);
        Assert.Equal(before - 1000 + back.CurrentValue, Balance(await server.Api.GetAccountAsync(Broker.DemoLogin)), 2);
        Assert.Equal("Withdrawn", (await server.Api.GetPammPositionsAsync()).Single(p => p.FundId == 2).Status);
    }

    [Fact]
    public async Task CopyingALeaderMirrorsItsOrdersAtTheMultiplierUntilStopped()
    {
        var leader = (await server.Api.GetTopTradersAsync()).Single(t => t.login == 20001);
        Assert.True(leader.trades > 0);
        var sub = await server.Api.SubscribeCopyAsync(leader.login, 2);
        Assert.Equal((20001L, "Alpine FX"), (sub!.TraderTicket, sub.TraderName));
        Assert.Equal(1, (await server.Api.GetTopTradersAsync()).Single(t => t.login == 20001).followers);

        var leaderApi = await server.SignInAsync(20001, CopyTrading.LeaderPassword);
        var original = await leaderApi.PlaceOrderAsync(new PlaceOrderRequest { Symbol = "EURUSD", Type = "Buy", Lots = 0.1 });
        var copy = (await server.Api.GetOpenOrdersAsync(Broker.DemoLogin)).Single(o => o.Comment == $"copy of #{original!.Ticket}");
        Assert.Equal(("Buy", 0.2), (copy.Type, copy.Lots));

        var leaderHub = new SignalRService(leaderApi);
        await leaderHub.ConnectAsync();
        await leaderHub.CloseOrderAsync(original!.Ticket, 0);
        await leaderHub.DisconnectAsync();
        Assert.DoesNotContain(await server.Api.GetOpenOrdersAsync(Broker.DemoLogin), o => o.Ticket == copy.Ticket);
        var closed = (await server.Api.GetHistoryAsync(Broker.DemoLogin, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1))).Single(o => o.Ticket == copy.Ticket);
        Assert.Equal(closed.Profit, (await server.Api.GetCopyFeesAsFollowerAsync()).Single().CurrentGrossProfit, 2);

        await server.Api.UnsubscribeCopyAsync(sub.SubscriptionId);
        Assert.Empty(await server.Api.GetCopySubscriptionsAsync());
        var next = await leaderApi.PlaceOrderAsync(new PlaceOrderRequest { Symbol = "EURUSD", Type = "Sell", Lots = 0.1 });
        Assert.DoesNotContain(await server.Api.GetOpenOrdersAsync(Broker.DemoLogin), o => o.Comment == $"copy of #{next!.Ticket}");
    }

    [Fact]
    public async Task BecomingALeaderShowsTheProfileUntilStopped()
    {
        Assert.False((await server.Api.GetMyLeaderProfileAsync())!.IsRegistered);
        await server.Api.BecomeLeaderAsync(new BecomeLeaderRequest { DisplayName = "Demo Desk", Description = "d", CommissionPercent = 12.5, ListedPublicly = true });

        var me = await server.Api.GetMyLeaderProfileAsync();
        Assert.Equal((true, "Demo Desk", 12.5), (me!.IsRegistered, me.DisplayName, me.CommissionPercent));
        Assert.Equal("12.5% of profit", (await server.Api.GetTopTradersAsync()).Single(t => t.login == Broker.DemoLogin).commissionText);

        await server.Api.StopBeingLeaderAsync();
        Assert.False((await server.Api.GetMyLeaderProfileAsync())!.IsRegistered);
    }
}
