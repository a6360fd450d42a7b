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
        _ctx = new VmContext { Symbol = symbol, Timeframe = timeframe };
    }

    public VmContext Context => _ctx;

    public async Task OnInitAsync(ITradingContext ctx)
    {
        _vm = new Vm(_prog, _ctx);
        // Bridges are installed after the VM is built but before startup and init run, so script
        // code calling OrderSend there can already reach the backend.
        _ctx.PlaceOrderImpl = async (sym, op, lots, price, sl, tp, comment) =>
        {
            // Maps the script's numeric order type to a backend side name; any unknown code is
            // sent as a market Buy.
            var side = op switch
            {
                0 => "Buy",
                1 => "Sell",
                2 => "BuyLimit",
                3 => "SellLimit",
                4 => "BuyStop",
                5 => "SellStop",
                _ => "Buy",
            };
            return await ctx.PlaceOrderAsync(sym, side, lots, price, sl, tp, comment);
        };
        // Reports success whenever the backend call returns; a failure surfaces as an exception
        // instead of false.
        _ctx.CloseOrderImpl = async (ticket, _, price) =>
        {
            await ctx.CloseOrderAsync(ticket, price);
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
        await _vm.RunTickAsync();
    }

    /// <summary>
    /// Bars are not forwarded; the script is driven by ticks only.
    /// </summary>
    public Task OnBarAsync(Bar bar, ITradingContext ctx) => Task.CompletedTask;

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
