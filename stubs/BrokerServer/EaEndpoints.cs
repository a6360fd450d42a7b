// Part of the stand-in for the broker's backend: EA Studio's API (EAs, compile, .ea4, sharing, backtests, debugging).
using System.Collections.Concurrent;
using System.Security.Claims;
using DorlaZo.Desktop.Models;
using DorlaZo.Mql4Runtime;

namespace BrokerServer;

public record SaveEaRequest(int? Id, string Name, string Source);
public record CompileEaRequest(string Source);
public record UploadCompiledRequest(string Name, string ContentBase64);
public record EaBacktestRequest(string Source, string Symbol, string Timeframe, DateTime From, DateTime To,
    double InitialBalance, Dictionary<string, string>? Params, double SpreadPoints);
public record DebugStartRequest(string Source, string Symbol, string Timeframe, DateTime From, DateTime To,
    List<Breakpoint>? Breakpoints, Dictionary<string, string>? Params, double InitialBalance, double SpreadPoints);
public record DebugStepRequest(string Mode);
public record DebugRunToRequest(int Line);
public record DebugBreakpointsRequest(List<Breakpoint> Breakpoints);
public record DebugEvalRequest(string Expr, int Frame);

/// <summary>EA Studio: the account's EAs, compile, .ea4 download and upload, share links, backtests and debug sessions.</summary>
public static class EaEndpoints
{
    /// <summary>Bars before `from` the EA sees as history (for its indicators) but is not run on.</summary>
    private const int WarmupBars = 100;

    public static void MapEaEndpoints(this WebApplication app)
    {
        var sessions = new ConcurrentDictionary<string, EaDebugSession>();

        app.MapGet("/api/ea", (ClaimsPrincipal user, EaStore store) => store.List(user.Login()).Select(Dto));
        app.MapGet("/api/ea/{id:int}", (int id, ClaimsPrincipal user, EaStore store) => Dto(Find(store, user, id)));
        app.MapPost("/api/ea", (SaveEaRequest req, ClaimsPrincipal user, EaStore store) =>
            Dto(store.Save(user.Login(), req.Id, req.Name, req.Source) ?? throw new KeyNotFoundException($"EA {req.Id} not found")));
        app.MapDelete("/api/ea/{id:int}", (int id, ClaimsPrincipal user, EaStore store) =>
            store.Remove(user.Login(), id) ? Results.Ok() : throw new KeyNotFoundException($"EA {id} not found"));

        app.MapPost("/api/ea/compile", (CompileEaRequest req) =>
        {
            var (prog, errors) = EaStore.Compile(req.Source, "source");
            return new EaCompileResult
            {
                Success = prog != null, Errors = errors,
                Message = prog != null ? "Compiled without errors" : $"{errors.Count} error(s)",
            };
        });
        app.MapGet("/api/ea/{id:int}/compiled", (int id, ClaimsPrincipal user, EaStore store) =>
        {
            var ea = Find(store, user, id);
            var prog = ea.Program ?? throw new ArgumentException($"{ea.Name} does not compile");
            var ms = new MemoryStream();
            prog.Save(ms);
            return Results.File(ms.ToArray(), "application/octet-stream", ea.Name + ".ea4");
        });
        app.MapPost("/api/ea/{id:int}/share", (int id, ClaimsPrincipal user, EaStore store, HttpRequest req) =>
            new EaShareResponse($"{req.Scheme}://{req.Host}/api/ea/{Find(store, user, id).Id}"));
        app.MapPost("/api/ea/upload-compiled", (UploadCompiledRequest req, ClaimsPrincipal user, EaStore store) =>
        {
            Ea4Program prog;
            try { prog = Ea4Program.Load(new MemoryStream(Convert.FromBase64String(req.ContentBase64))); }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or EndOfStreamException)
            {
                throw new ArgumentException($"Not a valid .ea4 file: {ex.Message}");
            }
            var name = req.Name.EndsWith(".ea4", StringComparison.OrdinalIgnoreCase) ? req.Name[..^4] : req.Name;
            return Dto(store.AddCompiled(user.Login(), name, prog));
        });

        app.MapPost("/api/ea/backtest", async (EaBacktestRequest req, ClaimsPrincipal user, Broker broker) =>
        {
            var t = NewTester(broker, user.Login(), req.Source, req.Symbol, req.Timeframe, req.From, req.To,
                req.InitialBalance, req.SpreadPoints, req.Params);
            await t.RunAsync();
            return new EaBacktestResponse
            {
                Equity = t.Equity.ToArray(), Trades = t.Trades.Count, Orders = t.Trades, FinalBalance = Math.Round(t.Balance, 2), Log = t.Log,
            };
        });

        app.MapPost("/api/ea/debug/start", async (DebugStartRequest req, ClaimsPrincipal user, Broker broker) =>
        {
            long login = user.Login();
            var s = new EaDebugSession(login, () => NewTester(broker, login, req.Source, req.Symbol, req.Timeframe, req.From, req.To,
                req.InitialBalance, req.SpreadPoints, req.Params));
            foreach (var bp in req.Breakpoints ?? []) s.Breakpoints[bp.Line] = string.IsNullOrWhiteSpace(bp.Condition) ? null : bp.Condition;
            await s.StartAsync();
            sessions[s.Id] = s;
            return State(s);
        });
        app.MapPost("/api/ea/debug/{sid}/step", async (string sid, DebugStepRequest req, ClaimsPrincipal user) =>
        {
            var s = Session(sessions, sid, user);
            await s.StepAsync(req.Mode);
            return State(s);
        });
        app.MapPost("/api/ea/debug/{sid}/run-to", async (string sid, DebugRunToRequest req, ClaimsPrincipal user) =>
        {
            var s = Session(sessions, sid, user);
            await s.RunToAsync(req.Line);
            return State(s);
        });
        app.MapPost("/api/ea/debug/{sid}/restart", async (string sid, ClaimsPrincipal user) =>
        {
            var s = Session(sessions, sid, user);
            await s.RestartAsync();
            return State(s);
        });
        app.MapPost("/api/ea/debug/{sid}/breakpoints", (string sid, DebugBreakpointsRequest req, ClaimsPrincipal user) =>
        {
            var s = Session(sessions, sid, user);
            s.SetBreakpoints(req.Breakpoints.Select(b => (b.Line, b.Condition)));
            return State(s);
        });
        app.MapPost("/api/ea/debug/{sid}/eval", (string sid, DebugEvalRequest req, ClaimsPrincipal user) =>
        {
            var s = Session(sessions, sid, user);
            return s.Finished ? DebugEvalResult.Fail("The debug session has finished") : DebugEval.Eval(req.Expr, s.Debugger.Scope(req.Frame));
        });
        app.MapPost("/api/ea/debug/{sid}/stop", async (string sid, ClaimsPrincipal user) =>
        {
            var s = Session(sessions, sid, user);
            await s.StopAsync();
            sessions.TryRemove(sid, out _);
            return State(s);
        });
    }

    private static EaDto Dto(StoredEa ea) => new() { Id = ea.Id, Name = ea.Name, Source = ea.Source, Compiles = ea.Compiles };

    private static StoredEa Find(EaStore store, ClaimsPrincipal user, int id) =>
        store.Get(user.Login(), id) ?? throw new KeyNotFoundException($"EA {id} not found");

    private static EaDebugSession Session(ConcurrentDictionary<string, EaDebugSession> sessions, string sid, ClaimsPrincipal user) =>
        sessions.TryGetValue(sid, out var s) && s.Login == user.Login() ? s : throw new KeyNotFoundException($"Debug session {sid} not found");

    /// <summary>Paused: the line and frames (variables without their raw values); finished: neither.</summary>
    private static DebugState State(EaDebugSession s) => new()
    {
        SessionId = s.Id, Finished = s.Finished, Log = s.NewLog(),
        Line = s.Finished ? 0 : s.Debugger.CurrentLine,
        Frames = s.Finished ? [] : s.Debugger.Frames.Select(f => f with { Variables = f.Variables.Select(v => v with { Raw = null }).ToList() }).ToList(),
    };

    /// <summary>
    /// Compiles the source (refused with its first error) and loads the server's bars of
    /// symbol/timeframe up to `to`, with some history before `from`.
    /// </summary>
    private static EaTester NewTester(Broker broker, long login, string source, string symbol, string timeframe, DateTime from, DateTime to,
        double balance, double spreadPoints, Dictionary<string, string>? inputs)
    {
        var (prog, errors) = EaStore.Compile(source, "source");
        if (prog == null) throw new ArgumentException($"Compile failed: line {errors[0].Line}: {errors[0].Message}");
        from = from.Kind == DateTimeKind.Local ? from.ToUniversalTime() : from;
        to = to.Kind == DateTimeKind.Local ? to.ToUniversalTime() : to;
        int minutes = Broker.TimeframeMinutes(timeframe);
        int count = (int)Math.Min(1 << 20, Math.Max(0, (DateTime.UtcNow - from).TotalMinutes / minutes)) + WarmupBars + 1;
        var bars = broker.Bars(symbol, timeframe, count).Where(b => b.Time <= to)
            .Select(b => new EaBar(b.Time, b.Open, b.High, b.Low, b.Close, b.Volume)).ToArray();
        int first = Array.FindIndex(bars, b => b.Time >= from);
        if (first < 0) first = bars.Length;
        int skip = Math.Max(0, first - WarmupBars);
        return new EaTester(prog, symbol, timeframe, broker.Symbol(symbol).Digits, bars[skip..], first - skip,
            balance, spreadPoints, inputs, (int)login);
    }
}
