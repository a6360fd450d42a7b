using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.Tests;

public class EaStudioServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private const string MaCross = """
        extern int FastPeriod = 5;
        extern int SlowPeriod = 20;
        extern double Lots = 0.1;

        void CloseAll()
        {
           for (int i = OrdersTotal() - 1; i >= 0; i--)
              if (OrderSelect(i, SELECT_BY_POS, MODE_TRADES))
                 OrderClose(OrderTicket(), OrderLots(), OrderClosePrice(), 3);
        }

        int start()
        {
           double fast = iMA(Symbol(), 0, FastPeriod, 0, MODE_SMA, PRICE_CLOSE, 0);
           double slow = iMA(Symbol(), 0, SlowPeriod, 0, MODE_SMA, PRICE_CLOSE, 0);
           double fastPrev = iMA(Symbol(), 0, FastPeriod, 0, MODE_SMA, PRICE_CLOSE, 1);
           double slowPrev = iMA(Symbol(), 0, SlowPeriod, 0, MODE_SMA, PRICE_CLOSE, 1);
           if (fastPrev <= slowPrev && fast > slow) { CloseAll(); OrderSend(Symbol(), OP_BUY, Lots, Ask, 3, 0, 0, "up"); }
           if (fastPrev >= slowPrev && fast < slow) { CloseAll(); OrderSend(Symbol(), OP_SELL, Lots, Bid, 3, 0, 0, "down"); }
           return 0;
        }
        """;

    private static readonly DateTime To = DateTime.UtcNow, From = To.AddDays(-2);

    private EaStudioApi Api => new(server.Api);

    [Fact]
    public async Task MistakeCompilesToAnErrorOnItsLine()
    {
        var r = await Api.CompileAsync("int start()\n{\n   int x = 1;\n   y = x + 2;\n   return 0;\n}\n");

        Assert.False(r.Success);
        var e = Assert.Single(r.Errors);
        Assert.Equal(4, e.Line);
        Assert.Contains("'y'", e.Message);
        Assert.True((await Api.CompileAsync(MaCross)).Success);
    }

    [Fact]
    public async Task SavedEaDownloadsAsEa4AndUploadsBack()
    {
        var saved = await Api.SaveAsync(null, "Cross", MaCross);
        Assert.True(saved.Compiles);
        Assert.Contains(await Api.ListAsync(), e => e.Id == saved.Id);

        var bytes = await Api.DownloadCompiledAsync(saved.Id);
        Assert.Equal("EA4\0"u8.ToArray(), bytes[..4]);
        var uploaded = await Api.UploadCompiledAsync("Cross.ea4", Convert.ToBase64String(bytes));
        Assert.Equal(("Cross", true), (uploaded.Name, uploaded.Compiles));
        Assert.Equal(bytes, await Api.DownloadCompiledAsync(uploaded.Id));

        var bad = await Assert.ThrowsAsync<Exception>(() => Api.UploadCompiledAsync("x.ea4", Convert.ToBase64String("nope"u8.ToArray())));
        Assert.Contains("Not a valid .ea4", bad.Message);
        var broken = await Api.SaveAsync(saved.Id, "Cross", "int start( {");
        Assert.False(broken.Compiles);
        await Assert.ThrowsAsync<Exception>(() => Api.DownloadCompiledAsync(saved.Id));
    }

    [Fact]
    public async Task BacktestOfAnMaCrossReturnsAMovingEquityCurveAndTrades()
    {
        var r = await Api.BacktestAsync(MaCross, "EURUSD", "M5", From, To, 10_000, new() { ["FastPeriod"] = "3" }, 12);

        Assert.InRange(r.Equity.Length, 500, 600);
        Assert.True(r.Equity.Distinct().Count() > 10);
        Assert.NotEmpty(r.Orders);
        Assert.Equal(r.Trades, r.Orders.Count);
        Assert.All(r.Orders, o => Assert.Equal(0.1, o.Lots));
        Assert.Equal(10_000 + r.Orders.Sum(o => o.Profit), r.FinalBalance, 2);
    }

    [Fact]
    public async Task DebugSessionStopsStepsEvaluatesRestartsAndStops()
    {
        var s = await Api.DebugStartAsync(MaCross, "EURUSD", "M5", From, To, [new Breakpoint { Line = 14 }], [], 10_000, 12);
        Assert.False(s.Finished);
        Assert.Equal(14, s.Line);
        Assert.Equal("start", s.Frames[0].Function);

        s = await Api.DebugStepAsync(s.SessionId, "over");
        Assert.Equal(15, s.Line);
        var fast = await Api.DebugEvalAsync(s.SessionId, "fast", 0);
        Assert.True(fast.Ok, fast.Error);
        Assert.Equal("double", fast.Type);
        var refused = await Assert.ThrowsAsync<Exception>(() => Api.DebugStepAsync(s.SessionId, "sideways"));
        Assert.Contains("sideways", refused.Message);

        s = await Api.DebugRestartAsync(s.SessionId);
        Assert.Equal(14, s.Line);
        s = await Api.DebugBreakpointsAsync(s.SessionId, []);
        s = await Api.DebugStepAsync(s.SessionId, "continue");
        Assert.True(s.Finished);
        await Api.DebugStopAsync(s.SessionId);
        await Assert.ThrowsAsync<Exception>(() => Api.DebugStepAsync(s.SessionId, "over"));
    }
}
