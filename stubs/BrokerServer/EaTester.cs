// Part of the stand-in for the broker's backend: the backtest of a compiled EA over bars.
using DorlaZo.Desktop.Models;
using DorlaZo.Mql4Runtime;

namespace BrokerServer;

/// <summary>
/// Runs a compiled EA in the Vm over a bar series: one tick per bar at its close (bid; ask adds
/// the spread), orders filled and closed on those prices, equity marked after every bar. The
/// backtest runs it straight through; a debug session sets Vm.Debugger first.
/// </summary>
public sealed class EaTester
{
    private readonly EaBar[] _bars;
    private readonly int _first;
    private readonly double _spread;
    private readonly VmContext _ctx;
    private readonly List<EaOrder> _open = new();
    private readonly Dictionary<int, DateTime> _openTimes = new();
    private int _nextTicket = 1;
    private DateTime _now;

    public Vm Vm { get; }
    public double Balance { get; private set; }
    public List<double> Equity { get; } = new();
    /// <summary>Closed trades; a partial close is one trade of the lots it closed.</summary>
    public List<Order> Trades { get; } = new();
    public List<EaLogLine> Log { get; } = new();

    /// <param name="bars">oldest first; the bars before <paramref name="first"/> are history the EA sees but is not run on</param>
    public EaTester(Ea4Program prog, string symbol, string timeframe, int digits, EaBar[] bars, int first,
        double balance, double spreadPoints, IReadOnlyDictionary<string, string>? inputs, int login)
    {
        _bars = bars;
        _first = Math.Clamp(first, 0, bars.Length);
        _spread = spreadPoints * Math.Pow(10, -digits);
        Balance = balance;
        _ctx = new VmContext
        {
            Symbol = symbol, Timeframe = timeframe, Digits = digits, AccountLogin = login,
            AccountBalance = balance, AccountEquity = balance, AccountFreeMargin = balance, OpenOrders = _open,
            LogSink = (level, msg) => Log.Add(new EaLogLine { Sequence = Log.Count + 1, Time = _now, Level = level, Message = msg }),
            PlaceOrderImpl = (sym, op, lots, price, sl, tp, comment) => Task.FromResult(Place(op, lots, price, sl, tp, comment)),
            CloseOrderImpl = (ticket, lots, _) => Task.FromResult(Close(ticket, lots)),
            ModifyOrderImpl = (ticket, price, sl, tp) => Task.FromResult(Modify(ticket, price, sl, tp)),
        };
        Vm = new Vm(prog, _ctx);
        // The Vm converts each input to its extern's type; only a bool's text needs reading here.
        foreach (var (name, text) in inputs ?? new Dictionary<string, string>())
            Vm.SetInput(name, bool.TryParse(text, out var flag) ? flag : text);
    }

    /// <summary>A runtime error ends the run with an ERROR line in the log; a debugger's Stop comes out as OperationCanceledException.</summary>
    public async Task RunAsync()
    {
        try
        {
            MoveTo(Math.Max(_first, 1) - 1);
            await Vm.RunStartupAsync();
            await Vm.RunInitAsync();
            for (int i = _first; i < _bars.Length; i++)
            {
                MoveTo(i);
                await Vm.RunTickAsync();
                Mark();
                Equity.Add(Math.Round(_ctx.AccountEquity, 2));
            }
            await Vm.RunDeinitAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _ctx.Log("ERROR", ex.Message); }
        // Like a strategy tester, positions still open at the end are closed on the last price.
        foreach (var o in _open.Where(o => o.Type is "Buy" or "Sell").ToList()) Close(o.Ticket, 0);
    }

    /// <summary>Shows the EA bars 0..i and prices the tick at bar i's close: pending orders trigger, stops hit.</summary>
    private void MoveTo(int i)
    {
        if (_bars.Length == 0) return;
        _ctx.Bars = new ArraySegment<EaBar>(_bars, 0, i + 1);
        _now = _bars[i].Time;
        _ctx.Bid = _bars[i].Close;
        _ctx.Ask = Math.Round(_bars[i].Close + _spread, _ctx.Digits);
        foreach (var o in _open.ToList())
        {
            switch (o.Type)
            {
                case "BuyLimit" when _ctx.Ask <= o.OpenPrice:
                case "BuyStop" when _ctx.Ask >= o.OpenPrice:
                    Fill(o, "Buy", _ctx.Ask); break;
                case "SellLimit" when _ctx.Bid >= o.OpenPrice:
                case "SellStop" when _ctx.Bid <= o.OpenPrice:
                    Fill(o, "Sell", _ctx.Bid); break;
            }
            if (o.Type is not ("Buy" or "Sell")) continue;
            var px = o.Type == "Buy" ? _ctx.Bid : _ctx.Ask;
            bool hitSl = o.StopLoss > 0 && (o.Type == "Buy" ? px <= o.StopLoss : px >= o.StopLoss);
            bool hitTp = o.TakeProfit > 0 && (o.Type == "Buy" ? px >= o.TakeProfit : px <= o.TakeProfit);
            if (hitSl || hitTp) Close(o.Ticket, 0);
        }
        Mark();
    }

    private void Fill(EaOrder o, string type, double price)
    {
        o.Type = type;
        o.OpenPrice = price;
        _openTimes[o.Ticket] = _now;
    }

    /// <summary>Floating profit of each position at the current prices, and the account figures from it.</summary>
    private void Mark()
    {
        double floating = 0, margin = 0;
        foreach (var o in _open.Where(o => o.Type is "Buy" or "Sell"))
        {
            o.ClosePrice = o.Type == "Buy" ? _ctx.Bid : _ctx.Ask;
            o.Profit = ProfitOf(o, o.Lots, o.ClosePrice);
            floating += o.Profit;
            margin += o.Lots * Broker.ContractSize * o.OpenPrice / _ctx.AccountLeverage;
        }
        _ctx.AccountBalance = Balance;
        _ctx.AccountEquity = Balance + floating;
        _ctx.AccountMargin = margin;
        _ctx.AccountFreeMargin = _ctx.AccountEquity - margin;
    }

    private double ProfitOf(EaOrder o, double lots, double closePrice) =>
        Math.Round((o.Type == "Buy" ? closePrice - o.OpenPrice : o.OpenPrice - closePrice) * lots * Broker.ContractSize, 2);

    private int Place(int op, double lots, double price, double sl, double tp, string comment)
    {
        if (lots <= 0) throw new InvalidOperationException("Invalid lot size");
        var type = op switch { 0 => "Buy", 1 => "Sell", 2 => "BuyLimit", 3 => "SellLimit", 4 => "BuyStop", 5 => "SellStop", _ => throw new InvalidOperationException("Invalid order type") };
        if (op <= 1 && lots * Broker.ContractSize * _ctx.Ask / _ctx.AccountLeverage > _ctx.AccountFreeMargin)
            throw new InvalidOperationException("Not enough money");
        var o = new EaOrder
        {
            Ticket = _nextTicket++, Type = type, Lots = lots, StopLoss = sl, TakeProfit = tp, Comment = comment,
            Symbol = _ctx.Symbol, OpenPrice = op switch { 0 => _ctx.Ask, 1 => _ctx.Bid, _ => price },
        };
        _open.Add(o);
        _openTimes[o.Ticket] = _now;
        Mark();
        return o.Ticket;
    }

    /// <summary>Lots 0 (or all of them) closes the whole position; a pending order is deleted.</summary>
    private bool Close(int ticket, double lots)
    {
        var o = _open.FirstOrDefault(x => x.Ticket == ticket) ?? throw new KeyNotFoundException($"Order {ticket} not found");
        if (o.Type is not ("Buy" or "Sell")) { _open.Remove(o); return true; }
        var part = lots <= 0 || lots >= o.Lots ? o.Lots : lots;
        var px = o.Type == "Buy" ? _ctx.Bid : _ctx.Ask;
        var profit = ProfitOf(o, part, px);
        Balance += profit;
        Trades.Add(new Order
        {
            Ticket = o.Ticket, Symbol = o.Symbol, Type = o.Type, Lots = part, OpenPrice = o.OpenPrice, ClosePrice = px,
            StopLoss = o.StopLoss, TakeProfit = o.TakeProfit, Profit = profit, Comment = o.Comment, OpenTime = _openTimes[o.Ticket],
        });
        o.Lots = Math.Round(o.Lots - part, 2);
        if (o.Lots <= 0) _open.Remove(o);
        Mark();
        return true;
    }

    private bool Modify(int ticket, double price, double sl, double tp)
    {
        var o = _open.FirstOrDefault(x => x.Ticket == ticket) ?? throw new KeyNotFoundException($"Order {ticket} not found");
        if (o.Type is not ("Buy" or "Sell") && price > 0) o.OpenPrice = price;
        o.StopLoss = sl;
        o.TakeProfit = tp;
        return true;
    }
}
