/*
 * Runs trading robots that implement IExpertAdvisor against live data. The host keeps an account
 * and an open-order table current from SignalR events, and gives each robot a TradingContext that
 * reads that state and places orders through the API service. Robots are keyed as
 * name@symbol/timeframe. They are initialized on attach and deinitialized on detach. Each quote or
 * bar goes only to robots whose symbol matches, and for bars the timeframe must match too. The
 * built-in example robot buys or sells when a short average of closes crosses a longer one.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.Desktop.EA;

// ── Built-in examples ─────────────────────────────────────────────────────
public class MovingAverageCrossoverEA : IExpertAdvisor
{
    private readonly int _fastPeriod, _slowPeriod;
    private readonly double _lots;
    /// <summary>
    /// Averages from the previous full window, null until the window first fills, so the first
    /// cross check happens one bar after that.
    /// </summary>
    private double? _prevFast, _prevSlow;
    /// <summary>
    /// The ticket of the position this EA opened, kept while the order is open, so a cross opens
    /// no second position beside it.
    /// </summary>
    private int? _currentTicket;
    public string Name    => "MA Crossover";
    public string Symbol { get; }
    public string Timeframe { get; }
    /// <summary>
    /// Rolling window of the newest closes, trimmed to _slowPeriod entries.
    /// </summary>
    private readonly Queue<double> _closes = new();

    public MovingAverageCrossoverEA(string symbol, string tf = "M5",
        int fast = 9, int slow = 21, double lots = 0.01)
    {
        Symbol = symbol; Timeframe = tf; _fastPeriod = fast; _slowPeriod = slow; _lots = lots;
    }

    public Task OnInitAsync(ITradingContext ctx) => Task.CompletedTask;
    public Task OnTickAsync(Quote q, ITradingContext ctx) => Task.CompletedTask;

    public async Task OnBarAsync(Bar bar, ITradingContext ctx)
    {
        _closes.Enqueue(bar.Close);
        while (_closes.Count > _slowPeriod) _closes.Dequeue();
        // With the defaults (fast 9, slow 21), no averages are computed until 21 bars have
        // arrived.
        if (_closes.Count < _slowPeriod) return;
        var closes = _closes.ToArray();
        // The fast average covers the newest _fastPeriod closes: with 21 closes and fast 9 it
        // skips the oldest 12.
        double fast = closes.Skip(_slowPeriod - _fastPeriod).Take(_fastPeriod).Average();
        double slow = closes.Average();

        if (_prevFast.HasValue && _prevSlow.HasValue)
        {
            // A cross needs the previous bar on or behind the line and the current bar strictly
            // past it. For example, previous fast 1.1000 ≤ slow 1.1002 and now fast 1.1005 > slow
            // 1.1003 gives crossUp.
            bool crossUp   = _prevFast <= _prevSlow && fast > slow;
            bool crossDown = _prevFast >= _prevSlow && fast < slow;
            // Drop the stored ticket once that order is gone from the open orders, so the next
            // cross may open a new position.
            if (_currentTicket.HasValue && ctx.OpenOrders.All(o => o.Ticket != _currentTicket)) _currentTicket = null;
            int ticket = 0;
            if (crossUp && !_currentTicket.HasValue)
                ticket = await ctx.PlaceOrderAsync(Symbol, "Buy",  _lots, 0, 0, 0, "MA cross up");
            else if (crossDown && !_currentTicket.HasValue)
                ticket = await ctx.PlaceOrderAsync(Symbol, "Sell", _lots, 0, 0, 0, "MA cross dn");
            // The live context returns -1 when the API returns no order, so only a positive ticket
            // is kept.
            if (ticket > 0) _currentTicket = ticket;
        }
        // Stored on every bar, including bars that placed no order.
        _prevFast = fast; _prevSlow = slow;
    }

    public Task OnDeinitAsync(ITradingContext ctx) => Task.CompletedTask;
}

// ── EA host ───────────────────────────────────────────────────────────────
public class ExpertAdvisorHost
{
    private readonly SignalRService _signalR;
    private readonly ApiService     _api;
    private Account? _account;
    /// <summary>
    /// Open orders by ticket, mirrored from SignalR: a snapshot replaces all of them, an update
    /// inserts or overwrites, and a close or delete removes the ticket.
    /// </summary>
    private readonly ConcurrentDictionary<int, Order> _orders = new();

    public ObservableCollection<AttachedEaInfo> AttachedList { get; } = [];
    private readonly ConcurrentDictionary<string, IExpertAdvisor> _attached = new();

    public ExpertAdvisorHost(SignalRService signalR, ApiService api)
    {
        _signalR = signalR; _api = api;
        // Account and order state changes only in these handlers; contexts read it at call time,
        // so an EA sees whatever the latest event set.
        _signalR.AccountSnapshot += a => _account = a;
        _signalR.AccountUpdated += a => _account = a;
        _signalR.OrdersSnapshot += os => { _orders.Clear(); foreach (var o in os) _orders[o.Ticket] = o; };
        _signalR.OrderUpdated += o => _orders[o.Ticket] = o;
        _signalR.OrderClosed += o => _orders.TryRemove(o.Ticket, out _);
        _signalR.OrderDeleted += o => _orders.TryRemove(o.Ticket, out _);
    }

    public async Task AttachAsync(IExpertAdvisor ea)
    {
        // For example "MA Crossover@EURUSD/M5"; a second EA with the same key is ignored.
        string key = $"{ea.Name}@{ea.Symbol}/{ea.Timeframe}";
        if (_attached.ContainsKey(key)) return;
        _attached[key] = ea;
        var info = new AttachedEaInfo(key, ea.Name, ea.Symbol, ea.Timeframe);
        AttachedList.Add(info);
        var ctx = new TradingContext(this);
        // An EA whose init fails does not stay attached, and its caller gets the error.
        try { await ea.OnInitAsync(ctx); }
        catch { _attached.TryRemove(key, out _); AttachedList.Remove(info); throw; }
    }

    public async Task DetachAsync(string key)
    {
        // Removing the key first stops further dispatches to it. Deinit errors are discarded, so
        // the EA ends up detached either way.
        if (!_attached.TryRemove(key, out var ea)) return;
        // Iterates backwards so that RemoveAt does not shift entries still to be checked.
        for (int i = AttachedList.Count - 1; i >= 0; i--)
            if (AttachedList[i].Key == key) AttachedList.RemoveAt(i);
        var ctx = new TradingContext(this);
        try { await ea.OnDeinitAsync(ctx); } catch { }
    }

    public async Task DispatchTickAsync(Quote quote)
    {
        var ctx = new TradingContext(this);
        // Exceptions from one EA are logged and go no further, so the other EAs still receive the tick.
        foreach (var (key, ea) in _attached)
            if (ea.Symbol == quote.Symbol)
                try { await ea.OnTickAsync(quote, ctx); } catch (Exception ex) { LogFailure(key, ex); }
    }

    public async Task DispatchBarAsync(string symbol, string timeframe, Bar bar)
    {
        var ctx = new TradingContext(this);
        // EAs are awaited one after another, so a slow EA delays the ones after it.
        foreach (var (key, ea) in _attached)
            if (ea.Symbol == symbol && ea.Timeframe == timeframe)
                try { await ea.OnBarAsync(bar, ctx); } catch (Exception ex) { LogFailure(key, ex); }
    }

    private static void LogFailure(string key, Exception ex) => Console.Error.WriteLine($"EA {key}: {ex.Message}");

    private class TradingContext : ITradingContext
    {
        private readonly ExpertAdvisorHost _host;
        private readonly SignalRService _signalR;
        public TradingContext(ExpertAdvisorHost host) { _host = host; _signalR = host._signalR; }
        public Account? Account => _host._account;
        /// <summary>
        /// Each read builds a new list sorted by ticket, so an EA can iterate it while events
        /// change the dictionary.
        /// </summary>
        public IReadOnlyList<Order> OpenOrders => _host._orders.Values.OrderBy(o => o.Ticket).ToList();
        public Quote? GetQuote(string symbol) => null;
        public async Task<int> PlaceOrderAsync(string symbol, string type, double lots,
            double price = 0, double stopLoss = 0, double takeProfit = 0, string comment = "")
        {
            var order = await _host._api.PlaceOrderAsync(new PlaceOrderRequest
            {
                Symbol = symbol, Type = type, Lots = lots,
                Price = price, StopLoss = stopLoss, TakeProfit = takeProfit,
                Comment = string.IsNullOrEmpty(comment) ? "EA" : comment
            });
            // -1 signals that the API returned no order.
            return order?.Ticket ?? -1;
        }
        public Task CloseOrderAsync(int ticket, double price = 0, double? lots = null) =>
            _signalR.CloseOrderAsync(ticket, price, lotsToClose: lots);
        public Task ModifyOrderAsync(int ticket, double sl, double tp, int trailing = 0) =>
            _signalR.ModifyOrderAsync(ticket, sl, tp, 0, trailing);
    }
}
