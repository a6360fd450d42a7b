using BrokerServer;
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.EA.Mql4;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using DorlaZo.Mql4Runtime;

namespace DorlaZo.Tests;

public class BrokerServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task SignsInWithTheRightPasswordOnly()
    {
        var api = await server.SignInAsync();
        Assert.False(string.IsNullOrEmpty(api.AccessToken));
        Assert.Equal(Broker.DemoLogin, (await api.GetAccountAsync(Broker.DemoLogin))!.Login);

        var wrong = new ApiService();
        wrong.SetBaseUrl(server.BaseUrl);
        var e = await Assert.ThrowsAsync<Exception>(() => wrong.LoginAsync(Broker.DemoLogin, "wrong", "Demo"));
        Assert.Equal("Invalid login or password", e.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => wrong.GetSymbolsAsync());
    }

    [Fact]
    public async Task PlacesModifiesPartlyClosesAndClosesAnOrderThroughTheTradingHub()
    {
        var s = server.SignalR;
        double start = (await server.Api.GetAccountAsync(Broker.DemoLogin))!.Balance;

        var opened = await ServerFixture.Next<Order>(h => s.OrderUpdated += h, h => s.OrderUpdated -= h, o => o.Comment == "cycle",
            () => s.PlaceOrderAsync(new PlaceOrderRequest { Symbol = "EURUSD", Type = "Buy", Lots = 0.2, Comment = "cycle" }));
        int t = opened.Ticket;
        double sl = Math.Round(opened.OpenPrice - 0.01, 5);
        await ServerFixture.Next<Order>(h => s.OrderUpdated += h, h => s.OrderUpdated -= h, o => o.Ticket == t && o.StopLoss == sl,
            () => s.ModifyOrderAsync(t, sl, 0));
        await ServerFixture.Next<Order>(h => s.OrderUpdated += h, h => s.OrderUpdated -= h, o => o.Ticket == t && o.Lots == 0.1,
            () => s.CloseOrderAsync(t, 0, lotsToClose: 0.1));
        var account = await ServerFixture.Next<Account>(h => s.AccountUpdated += h, h => s.AccountUpdated -= h, a => a.Margin == 0,
            () => ServerFixture.Next<Order>(h => s.OrderClosed += h, h => s.OrderClosed -= h, o => o.Ticket == t, () => s.CloseOrderAsync(t, 0)));

        var closed = await server.Api.GetHistoryAsync(Broker.DemoLogin, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
        Assert.Equal([0.1, 0.1], closed.Select(o => o.Lots));
        Assert.Equal(Math.Round(start + closed.Sum(o => o.Profit), 2), account.Balance);
        Assert.Empty(await server.Api.GetOpenOrdersAsync(Broker.DemoLogin));
    }

    [Fact]
    public async Task ARefusedOrderComesBackAsTradeError()
    {
        var s = server.SignalR;
        var error = await ServerFixture.Next<string>(h => s.TradeError += h, h => s.TradeError -= h, _ => true,
            () => s.PlaceOrderAsync(new PlaceOrderRequest { Symbol = "EURUSD", Type = "Sell", Lots = 0.005 }));
        Assert.Equal(Mt4Error.ERR_INVALID_TRADE_VOLUME, Mt4Error.FromTradeException(new Exception(error)));
    }

    [Theory]
    [InlineData("Buy", 50, 0, Mt4Error.ERR_NOT_ENOUGH_MONEY)]
    [InlineData("Buy", 0.1, 2.0, Mt4Error.ERR_INVALID_STOPS)]
    [InlineData("BuyLimit", 0.1, 0, Mt4Error.ERR_INVALID_STOPS)]
    public async Task RefusalsAreWordedForTheirMt4Codes(string type, double lots, double stopLoss, int code)
    {
        var e = await Assert.ThrowsAsync<Exception>(() => server.Api.PlaceOrderAsync(
            new PlaceOrderRequest { Symbol = "EURUSD", Type = type, Lots = lots, Price = 5.0, StopLoss = stopLoss }));
        Assert.Equal(code, Mt4Error.FromTradeException(e));
    }

    [Fact]
    public async Task BarsArriveOldestFirst()
    {
        var bars = await server.Api.GetBarsAsync("GBPUSD", "M5", 300);
        Assert.Equal(300, bars.Length);
        Assert.All(bars.Zip(bars.Skip(1)), p => Assert.Equal(TimeSpan.FromMinutes(5), p.Second.Time - p.First.Time));
        Assert.All(bars, b => Assert.True(b.Low <= Math.Min(b.Open, b.Close) && b.High >= Math.Max(b.Open, b.Close)));
        Assert.True(DateTime.UtcNow - bars[^1].Time < TimeSpan.FromMinutes(6));
    }

    [Fact]
    public async Task StrategyTesterBacktestsTheMaCrossoverOnTheServersBars()
    {
        var result = await new StrategyTester(server.Api).RunAsync(new MovingAverageCrossoverEA("EURUSD", "M5", 5, 20, 0.1), 500);
        Assert.NotEqual(0, result.Trades);
        Assert.StartsWith("open ", result.Log[0]);
        Assert.NotEqual(result.StartBalance, result.EndBalance);
    }

    [Fact]
    public async Task Mql4EaAttachedThroughTheHostTradesOnATickWithTheRealTicket()
    {
        server.Broker.AddAccount(20001, "ea", 10_000); // its own account: the demo one's balance is checked above
        var api = await server.SignInAsync(20001, "ea");
        var signalR = new SignalRService(api);
        await signalR.ConnectAsync();
        var host = new ExpertAdvisorHost(signalR, api);
        var ea = new Mql4ExpertAdvisor(Mql4ExpertAdvisor.CompileSource("""
            int ticket = 0;
            void OnTick()
            {
               if (ticket == 0) ticket = OrderSend(Symbol(), OP_SELL, 0.3, Bid, 3, 0, 0, "mql4");
               Print(ticket);
            }
            """), "Seller", "USDJPY", "M5");
        var log = new List<string>();
        ea.Context.LogSink = (_, msg) => log.Add(msg);
        await host.AttachAsync(ea);

        var quote = await ServerFixture.Next<Quote>(h => signalR.QuoteReceived += h, h => signalR.QuoteReceived -= h, q => q.Symbol == "USDJPY",
            () => signalR.SubscribeSymbolAsync("USDJPY"));
        await host.DispatchTickAsync(quote);

        var order = Assert.Single(await api.GetOpenOrdersAsync(20001));
        Assert.Equal(("USDJPY", "Sell", 0.3, "mql4"), (order.Symbol, order.Type, order.Lots, order.Comment));
        Assert.Equal([order.Ticket.ToString()], log);
        await signalR.DisconnectAsync();
    }
}
