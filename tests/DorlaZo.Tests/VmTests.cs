/*
 * Compiles small MQL4 programs with CompilerTests.Compile and runs them on the Vm, checking
 * printed output, order calls, indicator plots, runtime errors and the step debugger. Start fixes
 * the call order every runner test uses: wire the log sink into the context, build the Vm, run the
 * startup code, then init; each test then drives a single tick. Debug instead runs startup and a
 * tick on a Task.Run thread with a VmDebugger attached, and the test talks to it while it is
 * paused.
 */
using DorlaZo.Mql4Runtime;

namespace DorlaZo.Tests;

public class VmTests
{
    private static async Task<(Vm Vm, List<string> Log)> Start(string src, VmContext? ctx = null)
    {
        // Uses the test's context when given, so the order hooks or bars set on it stay in force.
        ctx ??= new VmContext();
        var log = new List<string>();
        // Each line is stored as level, a space and the message; Print shows up as "PRINT ...".
        ctx.LogSink = (level, msg) => log.Add(level + " " + msg);
        var vm = new Vm(CompilerTests.Compile(src), ctx);
        // Startup runs before init, matching how the runner prepares an EA before its first tick.
        await vm.RunStartupAsync();
        await vm.RunInitAsync();
        return (vm, log);
    }

    [Fact]
    public async Task OnTickOrderSendGetsTheTicketAndPrintReachesLogSink()
    {
        var ctx = new VmContext { Symbol = "EURUSD", Ask = 1.2 };
        var sent = new List<(string, int, double, double)>();
        // The hook records symbol, operation, lots and price and returns 4711 as the ticket, which
        // OrderSend must pass back to the script.
        ctx.PlaceOrderImpl = (sym, op, lots, price, sl, tp, comment) => { sent.Add((sym, op, lots, price)); return Task.FromResult(4711); };
        var (vm, log) = await Start("""
            int ticket;
            void OnTick() { ticket = OrderSend(Symbol(), OP_SELL, 0.1, Ask, 3, 0, 0, "t"); Print("ticket ", ticket); }
            """, ctx);

        await vm.RunTickAsync();

        // OP_SELL arrives as operation 1, and the script's Ask of 1.2 is the price sent.
        Assert.Equal([("EURUSD", 1, 0.1, 1.2)], sent);
        // Print joins its arguments with no separator, giving "ticket 4711".
        Assert.Equal(["PRINT ticket 4711"], log);
    }

    [Fact]
    public async Task LoopsArraysStructsStringJoinsAndUserFunctionsGiveMql4Results()
    {
        var (vm, log) = await Start("""
            struct P { int x; double y; };
            int a[5];
            P pts[2];
            P p;
            string s = "n=";
            double d;
            int Fib(int n) { if (n < 2) return n; return Fib(n - 1) + Fib(n - 2); }
            double Half(double v) { return v / 2; }
            int Sq(int v) { return (v + 1) * 2; }
            int start()
            {
               int i = 0;
               while (i < 5) { a[i] = i * i; i++; }
               int sum = 0;
               for (int k = 0; k < ArraySize(a); k++) { if (k == 1) continue; if (k == 4) break; sum += a[k]; }
               p.x = 7.9;
               p.y = p.x / 2;
               pts[1].y = 2.5;
               d = 7 / 2.0;
               double h = 1;
               Print(s + sum + " " + Fib(10) + " " + p.x + " " + p.y + " " + pts[1].y + " " + d + " " + (7 % 3) + " " + (1 < 2) + " " + (i > 2 && i < 5) + " " + (-7 / 2) + " " + Half(5) + " " + h / 4);
               int j = 0;
               a[j++] += 10;
               { int sum = 100; double d = 9; }
               Print("" + a[0] + " " + j + " " + sum + " " + d + " " + Sq(2) + " " + MarketInfo(Symbol(), 11) * 100000 + " " + MarketInfo(Symbol(), 12));
               return 0;
            }
            """);

        await vm.RunTickAsync();

        // Traced: a holds 0,1,4,9,16 and the loop skips k=1 and stops at 4, so sum is 0+4+9=13;
        // Fib(10) is 55; 7.9 in an int field is 7 and 7/2 is integer 3; -7/2 truncates to -3; h/4
        // is 0.25. In the second line a[j++]+=10 leaves a[0]=10 and j=1, the inner block's sum and
        // d only shadow the outer ones, so they still print 13 and 3.5, and Sq(2) is (2+1)*2=6.
        Assert.Equal(["PRINT n=13 55 7 3 2.5 3.5 1 true false -3 2.5 0.25", "PRINT 10 1 13 3.5 6 1 5"], log);
    }

    [Fact]
    public async Task IndicatorSetIndexValueFillsPlots()
    {
        // One bar whose close is 1.25.
        var ctx = new VmContext { Bars = [new EaBar(DateTime.UtcNow, 1, 1, 1, 1.25, 10)] };
        var (vm, _) = await Start("int OnCalculate(int rates_total) { SetIndexValue(1, Close[0] * 2 + rates_total); return 0; }", ctx);
        // Plots are reset after init, so only the tick's writes are left to check.
        ctx.ResetPlots();

        await vm.RunTickAsync();

        // 1.25 * 2 is 2.5, so the asserted value holds only if rates_total arrives as 0.
        Assert.Equal(2.5, ctx.Plots[1]);
        // Only index 1 is marked as set; index 0 stays false.
        Assert.Equal([false, true], ctx.PlotSet.Take(2));
    }

    [Fact]
    public async Task DivisionByZeroAndIndexErrorReportTheirLine()
    {
        var (div, _) = await Start("int start()\n{\n   int z = 0;\n   int q = 5 / z;\n   return q;\n}");
        var e = await Assert.ThrowsAsync<InvalidOperationException>(div.RunTickAsync);
        Assert.Contains("line 4", e.Message);

        var (idx, _) = await Start("int start()\n{\n   int n = 3;\n   n[1] = 2;\n   return n;\n}");
        e = await Assert.ThrowsAsync<InvalidOperationException>(idx.RunTickAsync);
        Assert.Contains("line 4", e.Message);
    }

    private const string LoopEa = """
        int n;
        int Add(int v)
        {
           return n + v;
        }
        int start()
        {
           for (int i = 0; i < 3; i++)
              n = Add(i);
           return 0;
        }
        """;

    private static (VmDebugger Dbg, SemaphoreSlim Paused, Task Run) Debug(string src, int line, string? condition)
    {
        var vm = new Vm(CompilerTests.Compile(src), new VmContext());
        var dbg = new VmDebugger();
        // The breakpoints map a line to an optional condition; null makes it unconditional.
        dbg.Breakpoints[line] = condition;
        var paused = new SemaphoreSlim(0);
        // Each pause releases the semaphore once, so the test can wait for the next stop with a
        // timeout.
        dbg.Paused += () => paused.Release();
        vm.Debugger = dbg;
        // Runs on another thread because a paused VM blocks its run until the test resumes it.
        return (dbg, paused, Task.Run(async () => { await vm.RunStartupAsync(); await vm.RunTickAsync(); }));
    }

    [Fact]
    public async Task BreakpointPausesOnItsLineAndStepsMoveOn()
    {
        var (dbg, paused, run) = Debug(LoopEa, 9, null);
        var lines = new List<int>();
        // Each step resumes, waits up to five seconds for the next pause and records its line.
        async Task Step(Action resume) { resume(); Assert.True(await paused.WaitAsync(5000)); lines.Add(dbg.CurrentLine); }

        await Step(() => { });
        Assert.True(dbg.IsPaused);
        Assert.Equal(("start", 0), (dbg.Frames[0].Function, dbg.Scope(0)["i"]));
        await Step(() => dbg.Resume("into"));
        Assert.Equal(["Add", "start"], dbg.Frames.Select(f => f.Function));
        Assert.Contains(dbg.Frames[0].Variables, v => v.Name == "v" && v.Scope == "local" && v.Value == "0");
        await Step(() => dbg.Resume("out"));
        await Step(() => dbg.Resume("over"));
        await Step(() => dbg.Resume("over"));
        // Cleared under a lock on the dictionary itself, since the interpreter runs on the other
        // thread.
        lock (dbg.Breakpoints) dbg.Breakpoints.Clear();
        await Step(() => dbg.RunTo(10));
        // Traced: break at 9, into Add at 4, out back to the for at 8, over to 9, over to 8, then
        // run to 10 once the loop ends, which leaves n at 0+1+2=3.
        Assert.Equal([9, 4, 8, 9, 8, 10], lines);
        Assert.Equal(3, dbg.Scope(0)["n"]);

        dbg.Stop();
        // Stop ends the paused run with a cancellation, which the test expects.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    [Fact]
    public async Task ConditionalBreakpointPausesOnlyWhenItsConditionHolds()
    {
        var (dbg, paused, run) = Debug(LoopEa, 9, "i == 2");

        Assert.True(await paused.WaitAsync(5000));
        // The only stop is the i == 2 pass, so the first pause has already reached it.
        Assert.Equal((9, 2), (dbg.CurrentLine, dbg.Scope(0)["i"]));
        dbg.Resume("continue");
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        // After continuing, the run finishes with no further release, so there was only one pause.
        Assert.Equal(0, paused.CurrentCount);
    }
}
