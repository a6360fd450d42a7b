// Part of the stand-in for the broker's backend: hosted EAs running on the broker's ticks.
using System.Collections.Concurrent;
using System.Security.Claims;
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.EA.Mql4;
using DorlaZo.Desktop.Models;
using DorlaZo.Mql4Runtime;

namespace BrokerServer;

/// <summary>
/// One of an account's stored EAs deployed on a symbol and timeframe. Started, it runs in an
/// Mql4ExpertAdvisor on the broker's ticks and trades on its owner's account; its Print lines and
/// trade results are its journal.
/// </summary>
public sealed class HostedEa
{
    public int Id { get; init; }
    public long Login { get; init; }
    public string EaName { get; init; } = "";
    public Ea4Program Program { get; init; } = null!;
    public string Symbol { get; init; } = "";
    public string Timeframe { get; init; } = "";
    public bool Running { get; set; }
    /// <summary>Held while init, a tick or deinit runs; a tick that finds it taken is skipped.</summary>
    public SemaphoreSlim Busy { get; } = new(1, 1);
    public Mql4ExpertAdvisor? Ea { get; set; }
    public DateTime LastBar { get; set; }
    /// <summary>The tickets of the orders it placed.</summary>
    public ConcurrentDictionary<int, byte> Tickets { get; } = new();
    public List<EaLogLine> Journal { get; } = [];

    public void Log(string level, string message)
    {
        lock (Journal) Journal.Add(new EaLogLine { Sequence = Journal.Count + 1, Time = DateTime.UtcNow, Level = level, Message = message });
    }
}

public class HostedEas
{
    private readonly Broker _broker;
    private readonly EaStore _store;
    private readonly ConcurrentDictionary<int, HostedEa> _hosted = new();
    private int _nextId;

    public HostedEas(Broker broker, EaStore store)
    {
        _broker = broker;
        _store = store;
        _broker.Ticked += OnTick;
    }

    public List<HostedEaDto> List(long login) => _hosted.Values.Where(h => h.Login == login).OrderBy(h => h.Id).Select(Dto).ToList();

    public HostedEaDto Deploy(long login, CreateHostedEaRequest req)
    {
        var ea = _store.Get(login, req.EaId) ?? throw new KeyNotFoundException($"EA {req.EaId} not found");
        var h = new HostedEa
        {
            Id = Interlocked.Increment(ref _nextId), Login = login, EaName = ea.Name, Symbol = req.Symbol, Timeframe = req.Timeframe,
            Program = ea.Program ?? throw new ArgumentException($"{ea.Name} does not compile")
        };
        _hosted[h.Id] = h;
        return Dto(h);
    }

    /// <summary>A fresh VM runs init on the bars closed so far, then every tick of the symbol.</summary>
    public async Task<HostedEaDto> Start(long login, int id)
    {
        var h = Find(login, id);
        await h.Busy.WaitAsync();
        try
        {
            if (h.Running) return Dto(h);
            var bars = _broker.Bars(h.Symbol, h.Timeframe, 501)[..^1];
            var ctx = new AccountContext(_broker, h);
            h.Ea = new Mql4ExpertAdvisor(h.Program, h.EaName, h.Symbol, h.Timeframe);
            h.Ea.Context.LogSink = h.Log;
            foreach (var b in bars) await h.Ea.OnBarAsync(b, ctx);
            h.LastBar = bars.Length > 0 ? bars[^1].Time : default;
            await Run(h, () => h.Ea.OnInitAsync(ctx));
            h.Running = h.Ea != null;
        }
        finally { h.Busy.Release(); }
        return Dto(h);
    }

    public async Task<HostedEaDto> Stop(long login, int id)
    {
        var h = Find(login, id);
        h.Running = false;
        await h.Busy.WaitAsync();
        try
        {
            if (h.Ea is { } ea) await Run(h, () => ea.OnDeinitAsync(new AccountContext(_broker, h)));
            h.Ea = null;
        }
        finally { h.Busy.Release(); }
        return Dto(h);
    }

    public async Task Remove(long login, int id)
    {
        await Stop(login, id);
        _hosted.TryRemove(id, out _);
    }

    public List<EaLogLine> Logs(long login, int id, int since)
    {
        var h = Find(login, id);
        lock (h.Journal) return h.Journal.Where(l => l.Sequence > since).ToList();
    }

    /// <summary>Raised inside the broker's lock, so each run goes to the pool.</summary>
    private void OnTick(Quote q)
    {
        foreach (var h in _hosted.Values)
        {
            if (!h.Running || h.Symbol != q.Symbol || !h.Busy.Wait(0)) continue;
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!h.Running || h.Ea is not { } ea) return;
                    var ctx = new AccountContext(_broker, h);
                    // The bar that closed since the last tick joins the series the EA reads.
                    var closed = _broker.Bars(h.Symbol, h.Timeframe, 2)[0];
                    if (closed.Time > h.LastBar) { await ea.OnBarAsync(closed, ctx); h.LastBar = closed.Time; }
                    await Run(h, () => ea.OnTickAsync(q, ctx));
                }
                finally { h.Busy.Release(); }
            });
        }
    }

    /// <summary>A runtime error goes to the journal and stops the EA.</summary>
    private static async Task Run(HostedEa h, Func<Task> step)
    {
        try { await step(); }
        catch (Exception e)
        {
            h.Log("ERROR", e.Message);
            (h.Running, h.Ea) = (false, null);
        }
    }

    private HostedEa Find(long login, int id) =>
        _hosted.TryGetValue(id, out var h) && h.Login == login ? h : throw new KeyNotFoundException($"Hosted EA {id} not found");

    /// <summary>Positions are its open orders; P/L is their floating profit plus what its closed orders booked.</summary>
    private HostedEaDto Dto(HostedEa h)
    {
        bool Its(Order o) => h.Tickets.ContainsKey(o.Ticket) || h.Tickets.Keys.Any(t => o.Comment == $"partial close of #{t}");
        var open = _broker.OpenOrders(h.Login).Where(Its).ToList();
        var closed = _broker.History(h.Login, DateTime.MinValue, DateTime.MaxValue).Where(Its);
        return new HostedEaDto
        {
            Id = h.Id, EaName = h.EaName, Chart = $"{h.Symbol} {h.Timeframe}", State = h.Running ? "Running" : "Stopped",
            Positions = open.Count(o => !Broker.IsPending(o.Type)),
            ProfitLoss = Math.Round(open.Sum(o => o.Profit) + closed.Sum(o => o.Profit), 2)
        };
    }

    /// <summary>The owner's account, reached straight through the broker; each trade's result is journalled.</summary>
    private sealed class AccountContext(Broker broker, HostedEa h) : ITradingContext
    {
        public Account? Account => broker.Account(h.Login);
        public IReadOnlyList<Order> OpenOrders => broker.OpenOrders(h.Login);

        public Quote GetQuote(string symbol) => broker.Quote(symbol);

        public Task<int> PlaceOrderAsync(string symbol, string type, double lots, double price = 0, double stopLoss = 0, double takeProfit = 0, string comment = "") =>
            Trade($"{type} {lots} {symbol}", () =>
            {
                var o = broker.Place(h.Login, new PlaceOrderRequest
                {
                    Symbol = symbol, Type = type, Lots = lots, Price = price, StopLoss = stopLoss, TakeProfit = takeProfit, Comment = comment
                });
                h.Tickets[o.Ticket] = 0;
                h.Log("TRADE", $"#{o.Ticket} {type} {lots} {symbol} at {o.OpenPrice}");
                return o.Ticket;
            });

        public Task CloseOrderAsync(int ticket, double price = 0, double? lots = null) =>
            Trade($"close #{ticket}", () =>
            {
                var o = broker.Close(h.Login, ticket, lots);
                h.Log("TRADE", $"#{ticket} closed {o.Lots} at {o.ClosePrice}, profit {o.Profit:F2}");
                return 0;
            });

        public Task ModifyOrderAsync(int ticket, double stopLoss, double takeProfit, int trailingStop = 0) =>
            Trade($"modify #{ticket}", () =>
            {
                broker.Modify(h.Login, ticket, 0, stopLoss, takeProfit, trailingStop);
                h.Log("TRADE", $"#{ticket} modified: sl {stopLoss}, tp {takeProfit}");
                return 0;
            });

        /// <summary>A refusal is journalled and rethrown, so the script's GetLastError sees it.</summary>
        private Task<int> Trade(string what, Func<int> act)
        {
            try { return Task.FromResult(act()); }
            catch (Exception e)
            {
                h.Log("ERROR", $"{what} failed: {e.Message}");
                throw;
            }
        }
    }
}

public static class HostedEaEndpoints
{
    public static void MapHostedEaEndpoints(this WebApplication app)
    {
        var hosted = new HostedEas(app.Services.GetRequiredService<Broker>(), app.Services.GetRequiredService<EaStore>());
        app.MapGet("/api/hostedea", (ClaimsPrincipal user) => hosted.List(user.Login()));
        app.MapPost("/api/hostedea", (CreateHostedEaRequest req, ClaimsPrincipal user) => hosted.Deploy(user.Login(), req));
        app.MapPost("/api/hostedea/{id:int}/start", (int id, ClaimsPrincipal user) => hosted.Start(user.Login(), id));
        app.MapPost("/api/hostedea/{id:int}/stop", (int id, ClaimsPrincipal user) => hosted.Stop(user.Login(), id));
        app.MapDelete("/api/hostedea/{id:int}", (int id, ClaimsPrincipal user) => hosted.Remove(user.Login(), id));
        app.MapGet("/api/hostedea/{id:int}/logs", (int id, int? since, ClaimsPrincipal user) => hosted.Logs(user.Login(), id, since ?? 0));
    }
}
