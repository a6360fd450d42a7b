using DorlaZo.Desktop.Models;
using DorlaZo.Mql4Runtime;

namespace DorlaZo.Desktop.EA.Mql4;

/// <summary>
/// IExpertAdvisor adapter around a compiled <see cref="Ea4Program"/>. The
/// trading context is bridged into the VM so OrderSend / OrderClose /
/// OrderModify run against the live trading backend.
/// </summary>
public class Mql4ExpertAdvisor : IExpertAdvisor
{
    private readonly Ea4Program _prog;
    private readonly VmContext _ctx;
    private readonly List<EaBar> _bars = new();
    private Vm? _vm;

    public string Name { get; }
    public string Symbol { get; set; }
    public string Timeframe { get; set; }

    public Mql4ExpertAdvisor(Ea4Program prog, string name, string symbol, string timeframe)
    {
        _prog = prog;
        Name = name;
        Symbol = symbol;
        Timeframe = timeframe;
        // The VM sees a copy of symbol and timeframe taken here, so later changes to Symbol or
        // Timeframe do not reach it.
        _ctx = new VmContext { Symbol = symbol, Timeframe = timeframe, Bars = _bars };
    }

    public VmContext Context => _ctx;

    public async Task OnInitAsync(ITradingContext ctx)
    {
        _vm = new Vm(_prog, _ctx);
        Sync(ctx);
        // Bridges are installed after the VM is built but before startup and init run, so script
        // code calling OrderSend there can already reach the backend.
        _ctx.PlaceOrderImpl = async (sym, op, lots, price, sl, tp, comment) =>
        {
            // Maps the script's numeric order type to a backend side name; an unknown code sends
            // nothing and OrderSend gives -1 with ERR_INVALID_TRADE_PARAMETERS.
            var side = op switch
            {
                0 => "Buy",
                1 => "Sell",
                2 => "BuyLimit",
                3 => "SellLimit",
                4 => "BuyStop",
                5 => "SellStop",
                _ => throw new KeyNotFoundException($"Unknown order type {op}"),
            };
            return await ctx.PlaceOrderAsync(sym, side, lots, price, sl, tp, comment);
        };
        // Reports success whenever the backend call returns; a failure surfaces as an exception
        // instead of false.
        _ctx.CloseOrderImpl = async (ticket, lots, price) =>
        {
            await ctx.CloseOrderAsync(ticket, price, lots);
            return true;
        };
        _ctx.ModifyOrderImpl = async (ticket, _, sl, tp) =>
        {
            // The trailing 0 is passed for the backend's fourth parameter; the script's price
            // argument is ignored here.
            await ctx.ModifyOrderAsync(ticket, sl, tp, 0);
            return true;
        };
        await _vm.RunStartupAsync();
        await _vm.RunInitAsync();
    }

    public async Task OnTickAsync(Quote quote, ITradingContext ctx)
    {
        // Ticks that arrive before OnInitAsync has created the VM are dropped.
        if (_vm == null) return;
        _ctx.Bid    = quote.Bid;
        _ctx.Ask    = quote.Ask;
        _ctx.Digits = quote.Digits;
        Sync(ctx);
        await _vm.RunTickAsync();
    }

    /// <summary>
    /// Bars only extend the series the script reads (Bars, iClose, iMA…); the script is driven by
    /// ticks only.
    /// </summary>
    public Task OnBarAsync(Bar bar, ITradingContext ctx)
    {
        _bars.Add(new EaBar(bar.Time, bar.Open, bar.High, bar.Low, bar.Close, bar.Volume));
        return Task.CompletedTask;
    }

    /// <summary>Copies the account figures and open orders the host reports into the VM's context.</summary>
    private void Sync(ITradingContext ctx)
    {
        if (ctx.Account is { } a)
        {
            _ctx.AccountLogin = (int)a.Login;
            _ctx.AccountBalance = a.Balance;
            _ctx.AccountEquity = a.Equity;
            _ctx.AccountMargin = a.Margin;
            _ctx.AccountFreeMargin = a.FreeMargin;
            _ctx.AccountLeverage = a.Leverage;
        }
        _ctx.OpenOrders = ctx.OpenOrders.Select(o => new EaOrder
        {
            Ticket = o.Ticket, Lots = o.Lots, OpenPrice = o.OpenPrice, ClosePrice = o.ClosePrice, Profit = o.Profit,
            StopLoss = o.StopLoss, TakeProfit = o.TakeProfit, Type = o.Type, Symbol = o.Symbol, Comment = o.Comment,
        }).ToList();
    }

    public async Task OnDeinitAsync(ITradingContext ctx)
    {
        if (_vm == null) return;
        await _vm.RunDeinitAsync();
    }

    /// <summary>
    /// Compile a .mq4 source string into an in-memory .ea4 ready for Vm
    /// execution (and optionally <see cref="Ea4Program.Save"/>).
    /// </summary>
    public static Ea4Program CompileSource(string source, string sourceName = "<anon>")
    {
        var lexer = new Lexer(source);
        var tokens = lexer.Tokenize();
        var parser = new Parser(tokens);
        var program = parser.ParseProgram();
        var compiler = new Compiler();
        return compiler.Compile(program, sourceName);
    }

    public static Ea4Program LoadEa4(string path)
    {
        using var fs = File.OpenRead(path);
        return Ea4Program.Load(fs);
    }
}
