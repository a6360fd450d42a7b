/*
 * Drives the fixture's broker server through the desktop client. Refused orders must map back to
 * their MT4 error codes, and an MQL4 EA attached to the host must place an order on a live tick
 * and see the server's ticket. Both tests share one ServerFixture through IClassFixture, so
 * accounts and orders added here stay on that server for the whole class.
 */
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.EA.Mql4;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using DorlaZo.Mql4Runtime;

namespace DorlaZo.Tests;

public class BrokerServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Every case prices at 5.0 on EURUSD and varies one field: lots 0.005, lots 50, or a stop loss
    /// of 2.0. FromTradeException must read the matching code back out of the thrown exception's
    /// wording.
    /// </summary>
    [Theory]
    [InlineData("Sell", 0.005, 0, Mt4Error.ERR_INVALID_TRADE_VOLUME)]
    [InlineData("Buy", 50, 0, Mt4Error.ERR_NOT_ENOUGH_MONEY)]
    [InlineData("Buy", 0.1, 2.0, Mt4Error.ERR_INVALID_STOPS)]
    public async Task RefusalsAreWordedForTheirMt4Codes(string type, double lots, double stopLoss, int code)
    {
        var e = await Assert.ThrowsAsync<Exception>(() => server.Api.PlaceOrderAsync(
            new PlaceOrderRequest { Symbol = "EURUSD", Type = type, Lots = lots, Price = 5.0, StopLoss = stopLoss }));
        Assert.Equal(code, Mt4Error.FromTradeException(e));
    }

    [Fact]
    public async Task Mql4EaAttachedThroughTheHostTradesOnATickWithTheRealTicket()
    {
        // A fresh account keeps this test's order apart from other tests' positions, so
        // Assert.Single below sees only the EA's sell.
        server.Broker.AddAccount(20001, "ea", 10_000);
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

        // The handler pair and the filter let Next wait for a USDJPY quote, and the subscribe call
        // is handed over as the step that starts the quotes flowing.
        var quote = await ServerFixture.Next<Quote>(h => signalR.QuoteReceived += h, h => signalR.QuoteReceived -= h, q => q.Symbol == "USDJPY",
            () => signalR.SubscribeSymbolAsync("USDJPY"));
        await host.DispatchTickAsync(quote);

        var order = Assert.Single(await api.GetOpenOrdersAsync(20001));
        Assert.Equal(("USDJPY", "Sell", 0.3, "mql4"), (order.Symbol, order.Type, order.Lots, order.Comment));
        // The EA prints the value OrderSend returned, so a log holding the open order's ticket
        // shows that the host passed the server's ticket back into MQL4.
        Assert.Equal([order.Ticket.ToString()], log);
        await signalR.DisconnectAsync();
    }
}
