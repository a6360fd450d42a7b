/*
 * Exercises the desktop EA layer without a server where it can: EaStorage importing .mq4 files,
 * compiled MQL4 EAs and the built-in MA crossover trading through a recording ITradingContext, and
 * the MQL4 formatter. DesktopServerTests then runs StrategyTester against the fixture's server to
 * check that a position closed in OnDeinit is settled once.
 */
using BrokerServer;
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.EA.Mql4;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.Tests;

public class DesktopTests
{
    [Fact]
    public void EaStorageImportsGoodMq4AndReportsABrokenOnesLine()
    {
        var storage = new EaStorage();
        // A GUID-based name keeps this import from clashing with EAs already in storage, and the
        // finally block removes it again.
        var name = "dorlazo-test-" + Guid.NewGuid().ToString("N");
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var good = Path.Combine(dir, name + ".mq4");
            File.WriteAllText(good, CompilerTests.SampleEa);
            var ok = storage.Import(good);
            Assert.True(ok.Success, ok.Message);
            // A good import keeps both the source and the compiled .ea4 in storage, lists the
            // name, and loads a program that has a start function.
            Assert.True(File.Exists(storage.Mq4PathFor(name)) && File.Exists(storage.Ea4PathFor(name)));
            Assert.Contains(name, storage.ListNames());
            Assert.Contains(storage.Load(name)!.Functions, f => f.Name == "start");

            var bad = Path.Combine(dir, name + "x.mq4");
            File.WriteAllText(bad, "int start()\n{\n   int a = ;\n   return 0;\n}");
            var err = storage.Import(bad);
            Assert.False(err.Success);
            Assert.StartsWith("Parse error: Line 3", err.Message);
            Assert.False(File.Exists(storage.Mq4PathFor(name + "x")));
        }
        finally
        {
            // Only the good name is deleted, because the broken import is asserted above to have
            // stored no .mq4.
            storage.Delete(name);
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// On a tick with no open orders it buys 0.2 lots at Ask and returns. On a later tick it closes
    /// half of the selected order's lots on the stored ticket at Bid, then prints the balance and
    /// the last close, so Print runs only from the second tick on.
    /// </summary>
    internal const string HalfEa = """
        int ticket = -1;
        void OnTick()
        {
           if (OrdersTotal() == 0) { ticket = OrderSend(Symbol(), OP_BUY, 0.2, Ask, 3, 0, 0, "half"); return; }
           if (OrderSelect(0, SELECT_BY_POS)) OrderClose(ticket, OrderLots() / 2, Bid, 3);
           Print(AccountBalance(), " ", Close[0]);
        }
        """;

    [Fact]
    public async Task Mql4EaSendsAnOrderOnATickAndClosesHalfOfIt()
    {
        var ea = new Mql4ExpertAdvisor(Mql4ExpertAdvisor.CompileSource(HalfEa), "Half", "EURUSD", "H1");
        var log = new List<string>();
        ea.Context.LogSink = (_, msg) => log.Add(msg);
        var ctx = new TestContext();
        var quote = new Quote { Symbol = "EURUSD", Bid = 1.1, Ask = 1.1002, Digits = 5 };

        await ea.OnInitAsync(ctx);
        // The bar sets Close[0] to 1.0995. TestContext keeps the first tick's buy in OpenOrders,
        // so the second tick sees one order and closes 0.2 / 2 = 0.1 lots at Bid 1.1.
        await ea.OnBarAsync(new Bar { Close = 1.0995 }, ctx);
        await ea.OnTickAsync(quote, ctx);
        await ea.OnTickAsync(quote, ctx);

        var order = Assert.Single(ctx.Orders);
        Assert.Equal(("EURUSD", "Buy", 0.2, 1.1002, "half"), (order.Symbol, order.Type, order.Lots, order.OpenPrice, order.Comment));
        Assert.Equal([(7, 1.1, (double?)0.1)], ctx.Closed);
        // The single Print line joins the context's balance of 2500 with Close[0].
        Assert.Equal(["2500 1.0995"], log);

        // 9 is not one of the OP_ order types. No order reaches the context, OrderSend returns -1,
        // and GetLastError gives 3.
        var unknownType = new Mql4ExpertAdvisor(Mql4ExpertAdvisor.CompileSource(
            "int start() { Print(OrderSend(Symbol(), 9, 0.1, Ask, 3, 0, 0, \"x\"), \" \", GetLastError()); return 0; }"), "Bad", "EURUSD", "H1");
        unknownType.Context.LogSink = (_, msg) => log.Add(msg);
        await unknownType.OnInitAsync(ctx);
        await unknownType.OnTickAsync(quote, ctx);
        Assert.Single(ctx.Orders);
        Assert.Equal("-1 3", log[^1]);
    }

    [Fact]
    public async Task MaCrossoverHoldsOnePositionUntilItsOrderCloses()
    {
        var ea = new MovingAverageCrossoverEA("EURUSD", "M5", fast: 1, slow: 2);
        var ctx = new TestContext();
        async Task Bars(params double[] closes) { foreach (var c in closes) await ea.OnBarAsync(new Bar { Close = c }, ctx); }

        await Bars(1, 1, 2, 1); // a cross up, then a cross down while the buy is open
        Assert.Equal(["Buy"], ctx.Orders.Select(o => o.Type));
        // Clearing Orders empties OpenOrders, which the EA takes as its buy having closed, so the
        // next rising bar buys again.
        ctx.Orders.Clear();
        await Bars(2);
        Assert.Equal(["Buy"], ctx.Orders.Select(o => o.Type));
    }

    /// <summary>
    /// Records instead of trading. Every order gets ticket 7, and closes are only logged, never
    /// removing the order. The account balance is 2500, and GetQuote throws, so any EA path that
    /// asks for a quote fails the test.
    /// </summary>
    private sealed class TestContext : ITradingContext
    {
        public List<Order> Orders { get; } = [];
        public List<(int Ticket, double Price, double? Lots)> Closed { get; } = [];
        public Account? Account { get; } = new() { Login = 90417, Balance = 2500 };
        public IReadOnlyList<Order> OpenOrders => Orders;
        public Quote GetQuote(string symbol) => throw new NotSupportedException();
        public Task<int> PlaceOrderAsync(string symbol, string type, double lots, double price = 0, double stopLoss = 0, double takeProfit = 0, string comment = "")
        {
            Orders.Add(new Order { Ticket = 7, Symbol = symbol, Type = type, Lots = lots, OpenPrice = price, Comment = comment });
            return Task.FromResult(7);
        }
        public Task CloseOrderAsync(int ticket, double price = 0, double? lots = null)
        {
            Closed.Add((ticket, price, lots));
            return Task.CompletedTask;
        }
        public Task ModifyOrderAsync(int ticket, double stopLoss, double takeProfit, int trailingStop = 0) => Task.CompletedTask;
    }

    [Fact]
    public void Mql4FormatterIndentsSpacesOperatorsKeepsUnaryMinusAndCountsBracesBeforeAComment()
    {
        // The input has no spaces around braces or operators, a block comment that spans two lines
        // after an opening brace, negative literals after return and case, and a one-line
        // qualified method.
        var src = "int Sign(int x){\nif(x<0){ /* negative\n      values */\nreturn -1;\n}\nswitch(x){\ncase -1:\nx=x*2;break;\ndefault:\nreturn x+1;\n}\nreturn 0;\n}\nint Box::Area(){return w*h;}";

        // Each level indents three spaces, with case labels one level in and their bodies two. The
        // comment's second line is indented as inside the if, because the brace before the comment
        // is counted. The -1 literals stay unspaced, and the output ends with a newline. Replace
        // drops the carriage returns a raw string takes from a source file saved with Windows line
        // endings.
        Assert.Equal("""
            int Sign(int x) {
               if (x < 0) { /* negative
                  values */
                  return -1;
               }
               switch (x) {
                  case -1:
                     x = x * 2; break;
                  default:
                     return x + 1;
               }
               return 0;
            }
            int Box::Area() { return w * h; }

            """.Replace("\r\n", "\n"), Mql4Formatter.Format(src));
    }
}

/// <summary>
/// Shares the server fixture, so StrategyTester works on what the fixture's API serves.
/// </summary>
public class DesktopServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task StrategyTesterCountsAPositionClosedAtTheEndOnce()
    {
        var ea = new BuyThenCloseAtDeinit();
        var result = await new StrategyTester(server.Api).RunAsync(ea, 50);
        // The price must move, or a dropped or doubled close would leave the balance unchanged and
        // still pass.
        Assert.NotEqual(ea.First, ea.Last);
        // One lot counts as 100,000 units, so a move from 1.1000 to 1.1050 adds 500 to the 10,000
        // start. The check allows six decimal places.
        Assert.Equal(10_000 + (ea.Last - ea.First) * 100_000, result.EndBalance, 6);
    }

    /// <summary>
    /// Buys one lot on the first bar and keeps every close in Last. OnDeinit closes ticket 1, so
    /// the test depends on the tester giving its first order ticket 1.
    /// </summary>
    private sealed class BuyThenCloseAtDeinit : IExpertAdvisor
    {
        public double First, Last;
        public string Name => "BuyThenClose";
        public string Symbol => "EURUSD";
        public string Timeframe => "H1";
        public Task OnInitAsync(ITradingContext ctx) => Task.CompletedTask;
        public Task OnTickAsync(Quote quote, ITradingContext ctx) => Task.CompletedTask;
        public async Task OnBarAsync(Bar bar, ITradingContext ctx)
        {
            // First stays 0 until the first bar arrives, so only that bar buys.
            if (First == 0) { First = bar.Close; await ctx.PlaceOrderAsync(Symbol, "Buy", 1); }
            Last = bar.Close;
        }
        public Task OnDeinitAsync(ITradingContext ctx) => ctx.CloseOrderAsync(1);
    }
}
