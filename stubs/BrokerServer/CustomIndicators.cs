// Part of the stand-in for the broker's backend: saved custom indicators and the runs that draw them.
using System.Security.Claims;
using DorlaZo.Desktop.Models;
using DorlaZo.Mql4Runtime;

namespace BrokerServer;

public record IndicatorCompileRequest(string Source);
public record IndicatorRunRequest(string Source, string Symbol, string Timeframe, int Bars, int PlotCount, Dictionary<string, string>? ParamValues);
public record IndicatorSaveRequest(int? Id, string Name, string Source, string ParamsJson, string PlotsJson, int PlotCount, bool Oscillator);

/// <summary>Each account's saved custom indicators, and the Vm runs that draw them.</summary>
public class CustomIndicators(Broker broker)
{
    private readonly Dictionary<long, List<CustomIndicatorDto>> _saved = [];
    private int _nextId;

    public List<CustomIndicatorDto> List(long login)
    {
        lock (_saved) return For(login).ToList();
    }

    /// <summary>A null id adds an indicator; an id updates that one.</summary>
    public CustomIndicatorDto Save(long login, IndicatorSaveRequest req)
    {
        lock (_saved)
        {
            var list = For(login);
            var ind = req.Id is null ? new CustomIndicatorDto { Id = ++_nextId }
                : list.FirstOrDefault(i => i.Id == req.Id) ?? throw new KeyNotFoundException($"Indicator {req.Id} not found");
            if (req.Id is null) list.Add(ind);
            (ind.Name, ind.Source, ind.ParamsJson, ind.PlotsJson, ind.PlotCount, ind.Oscillator) =
                (req.Name, req.Source, req.ParamsJson, req.PlotsJson, req.PlotCount, req.Oscillator);
            return ind;
        }
    }

    public void Delete(long login, int id)
    {
        lock (_saved)
            if (For(login).RemoveAll(i => i.Id == id) == 0) throw new KeyNotFoundException($"Indicator {id} not found");
    }

    public static CustomIndicatorCompileResult Compile(string source)
    {
        var (_, errors) = EaStore.Compile(source, "indicator");
        return new CustomIndicatorCompileResult
        {
            Success = errors.Count == 0,
            Message = errors.Count == 0 ? "Compiled OK" : Describe(errors)
        };
    }

    private static string Describe(List<CompileError> errors) =>
        string.Join("\n", errors.Select(e => $"line {e.Line}, col {e.Column}: {e.Message}"));

    /// <summary>
    /// Runs the program once per bar, oldest first, with the series ending at that bar; what
    /// SetIndexValue set during the run is the bar's point of each plot, the rest stay null.
    /// </summary>
    public async Task<CustomIndicatorRunResult> Run(IndicatorRunRequest req)
    {
        var (prog, errors) = EaStore.Compile(req.Source, "indicator");
        if (prog is null) throw new ArgumentException(Describe(errors));
        var sym = broker.Symbol(req.Symbol);
        var bars = broker.Bars(req.Symbol, req.Timeframe, req.Bars)
            .Select(b => new EaBar(b.Time, b.Open, b.High, b.Low, b.Close, b.Volume)).ToArray();
        int plots = Math.Min(req.PlotCount, VmContext.MaxPlots);
        var points = Enumerable.Range(0, plots).Select(_ => new CustomIndicatorPoint[bars.Length]).ToArray();
        var ctx = new VmContext { Symbol = sym.Name, Timeframe = req.Timeframe, Digits = sym.Digits };
        var vm = new Vm(prog, ctx);
        foreach (var (name, value) in req.ParamValues ?? []) vm.SetInput(name, value);
        await vm.RunStartupAsync();
        await vm.RunInitAsync();
        for (int i = 0; i < bars.Length; i++)
        {
            ctx.Bars = new ArraySegment<EaBar>(bars, 0, i + 1);
            ctx.Bid = bars[i].Close;
            ctx.Ask = Math.Round(bars[i].Close + sym.Spread * sym.Point, sym.Digits);
            ctx.ResetPlots();
            await vm.RunTickAsync();
            for (int p = 0; p < plots; p++)
                points[p][i] = new CustomIndicatorPoint { Value = ctx.PlotSet[p] ? ctx.Plots[p] : null };
        }
        await vm.RunDeinitAsync();
        return new CustomIndicatorRunResult { Plots = points.Select(p => new CustomIndicatorPlot { Points = p }).ToList() };
    }

    private List<CustomIndicatorDto> For(long login) => _saved.TryGetValue(login, out var l) ? l : _saved[login] = [];
}

public static class CustomIndicatorEndpoints
{
    public static void MapCustomIndicatorEndpoints(this WebApplication app)
    {
        var indicators = new CustomIndicators(app.Services.GetRequiredService<Broker>());
        app.MapGet("/api/indicators/custom", (ClaimsPrincipal user) => indicators.List(user.Login()));
        app.MapPost("/api/indicators/custom/compile", (IndicatorCompileRequest req) => CustomIndicators.Compile(req.Source));
        app.MapPost("/api/indicators/custom/run", (IndicatorRunRequest req) => indicators.Run(req));
        app.MapPost("/api/indicators/custom", (IndicatorSaveRequest req, ClaimsPrincipal user) => indicators.Save(user.Login(), req));
        app.MapDelete("/api/indicators/custom/{id:int}", (int id, ClaimsPrincipal user) => indicators.Delete(user.Login(), id));
    }
}
