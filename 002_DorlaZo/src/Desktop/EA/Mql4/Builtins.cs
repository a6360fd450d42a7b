/*
 * Maps MQL4 identifiers to async implementations that run against a VmContext, so the interpreter
 * can resolve a name and call it with an argument array. The static constructor fills a shared
 * name table and a handler dictionary, first with constants and then with functions, and every
 * registration also interns the name into a numeric index. Constants become handlers that return a
 * fixed value, so constants and functions are looked up the same way. Arguments arrive as loosely
 * typed objects and are coerced by AsInt, AsDouble and AsString, which fall back to zero or an
 * empty string rather than failing.
 */
using System.Globalization;
using DorlaZo.Desktop.EA.Vm;

namespace DorlaZo.Desktop.EA.Mql4;

public static class Builtins
{
    /// <summary>
    /// A name's position in this list is its index. Entries are only ever appended, so an index
    /// never changes once it has been given out.
    /// </summary>
    private static readonly List<string> Names = new();
    /// <summary>
    /// Reverse lookup for Names. Ordinal comparison makes names case-sensitive, so "bid" and "Bid"
    /// get distinct indexes.
    /// </summary>
    private static readonly Dictionary<string, int> NameToIdx = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds one handler per name, constants included. Registering a name again replaces its
    /// handler but keeps its index.
    /// </summary>
    private static readonly Dictionary<string, Func<VmContext, object?[], Task<object?>>> Builtin = new(StringComparer.Ordinal);

    static Builtins()
    {
        // Register constants
        RegisterConst("NULL", null);
        RegisterConst("OP_BUY", 0); RegisterConst("OP_SELL", 1); RegisterConst("OP_BUYLIMIT", 2);
        RegisterConst("OP_SELLLIMIT", 3); RegisterConst("OP_BUYSTOP", 4); RegisterConst("OP_SELLSTOP", 5);
        RegisterConst("MODE_SMA", 0); RegisterConst("MODE_EMA", 1); RegisterConst("MODE_SMMA", 2); RegisterConst("MODE_LWMA", 3);
        RegisterConst("SELECT_BY_POS", 0); RegisterConst("SELECT_BY_TICKET", 1);
        RegisterConst("MODE_UPPER", 1); RegisterConst("MODE_LOWER", 2);
        RegisterConst("MODE_TRADES", 0); RegisterConst("MODE_HISTORY", 1);
        RegisterConst("PRICE_CLOSE", 0); RegisterConst("PRICE_OPEN", 1); RegisterConst("PRICE_HIGH", 2); RegisterConst("PRICE_LOW", 3);
        RegisterConst("PRICE_MEDIAN", 4); RegisterConst("PRICE_TYPICAL", 5); RegisterConst("PRICE_WEIGHTED", 6);
        // Timeframe constants are minutes, matching what Period returns through PeriodMinutes; for
        // example, PERIOD_H4 is 240.
        RegisterConst("PERIOD_M1", 1); RegisterConst("PERIOD_M5", 5); RegisterConst("PERIOD_M15", 15);
        RegisterConst("PERIOD_M30", 30); RegisterConst("PERIOD_H1", 60); RegisterConst("PERIOD_H4", 240); RegisterConst("PERIOD_D1", 1440);
        RegisterConst("PERIOD_W1", 10080); RegisterConst("PERIOD_MN1", 43200);
        // Gives every listed mode name the value 0 so that scripts using them still resolve. The
        // lines after this loop overwrite several of them, for example MODE_SIGNAL becomes 1.
        foreach (var n in new[] { "OPEN","CLOSE","HIGH","LOW","VOLUME","TIME",
            "BID","ASK","POINT","DIGITS","SPREAD","STOPLEVEL","LOTSIZE",
            "TICKVALUE","TICKSIZE","SWAPLONG","SWAPSHORT","STARTING","EXPIRATION",
            "TRADEALLOWED","MINLOT","LOTSTEP","MAXLOT","SWAPTYPE","PROFITCALCMODE",
            "MARGINCALCMODE","MARGININIT","MARGINMAINTENANCE","MARGINHEDGED",
            "FREEZELEVEL","LABOR","MARGINREQUIRED","CLOSEBY_ALLOWED","MAIN","SIGNAL",
            "PLUSDI","MINUSDI","GATORJAW","GATORTEETH","GATORLIPS","TENKANSEN"})
            RegisterConst("MODE_" + n, 0);
        // The modes MarketInfo and the indicator lines read keep their MQL4 values.
        RegisterConst("MODE_BID", 9); RegisterConst("MODE_ASK", 10); RegisterConst("MODE_POINT", 11);
        // MarketInfo's switch matches these numbers, so changing one here needs the same change
        // there.
        RegisterConst("MODE_DIGITS", 12); RegisterConst("MODE_SPREAD", 13); RegisterConst("MODE_SIGNAL", 1);
        // Register builtins
        RegisterBuiltins();
    }

    /// <summary>
    /// Returns the existing index for a known name, otherwise appends the name. Any name can be
    /// interned, not only registered ones; for example, an unseen name added to a table of 120
    /// entries gets index 120.
    /// </summary>
    public static int Index(string name)
    {
        if (NameToIdx.TryGetValue(name, out var idx)) return idx;
        var newIdx = Names.Count;
        Names.Add(name);
        NameToIdx[name] = newIdx;
        return newIdx;
    }

    /// <summary>
    /// Out-of-range indexes render as "#n#" instead of throwing; for example, 500 becomes "#500#".
    /// </summary>
    public static string Name(int idx) => idx < Names.Count ? Names[idx] : $"#{idx}#";

    /// <summary>
    /// Each registration helper interns the name first, so every name that has a handler also has
    /// an index.
    /// </summary>
    private static void RegisterConst(string name, object? value) { Index(name); Builtin[name] = (_, _) => Task.FromResult(value); }
    private static void RegisterSync(string name, Func<VmContext, object?[], object?> impl) { Index(name); Builtin[name] = (vm, a) => Task.FromResult(impl(vm, a)); }
    private static void Register(string name, Func<VmContext, object?[], Task<object?>> impl) { Index(name); Builtin[name] = impl; }

    /// <summary>
    /// Returns null for names with no handler, leaving the caller to decide how to treat unknown
    /// identifiers.
    /// </summary>
    public static Func<VmContext, object?[], Task<object?>>? GetImpl(string name)
        => Builtin.TryGetValue(name, out var f) ? f : null;

    private static Task<object?> Result(object? v) => Task.FromResult(v);

    /// <summary>
    /// Missing, null or unconvertible arguments become 0. Doubles truncate toward zero, so 2.9
    /// gives 2 and -2.9 gives -2. The string "12" parses as 12, while "1.5" fails integer parsing
    /// and gives 0.
    /// </summary>
    public static int AsInt(object?[] a, int i) => i < a.Length && a[i] != null ? a[i] switch { int j => j, double d => (int)d, bool b => b ? 1 : 0, string s => int.TryParse(s, out var v) ? v : 0, _ => 0 } : 0;
    /// <summary>
    /// Strings parse with the invariant culture, so "1.5" is 1.5 regardless of the machine's
    /// locale.
    /// </summary>
    public static double AsDouble(object?[] a, int i) => i < a.Length && a[i] != null ? a[i] switch { double d => d, int j => j, bool b => b ? 1.0 : 0, string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0, _ => 0 } : 0;
    public static string AsString(object?[] a, int i) => i < a.Length && a[i] != null ? a[i]!.ToString() ?? "" : "";

    /// <summary>
    /// Null arguments contribute nothing, so Print("a", null, 3) logs "a3".
    /// </summary>
    private static string Concat(object?[] a) { var p = new string[a.Length]; for (int i = 0; i < a.Length; i++) p[i] = a[i]?.ToString() ?? ""; return string.Concat(p); }
    /// <summary>
    /// Unrecognised timeframe labels fall back to 60 minutes.
    /// </summary>
    private static int PeriodMinutes(string tf) => tf switch { "M1"=>1,"M5"=>5,"M15"=>15,"M30"=>30,"H1"=>60,"H4"=>240,"D1"=>1440,"W1"=>10080,"MN1"=>43200,_=>60 };

    private static void RegisterBuiltins()
    {
        // Quote
        Register("Bid", (vm, _) => Result(vm.Bid));
        Register("Ask", (vm, _) => Result(vm.Ask));
        Register("Symbol", (vm, _) => Result(vm.Symbol));
        Register("Period", (vm, _) => Result(PeriodMinutes(vm.Timeframe)));
        Register("Digits", (vm, _) => Result(vm.Digits));
        // Point is derived from Digits: with 5 digits it is 10^-5, which is 0.00001.
        Register("Point", (vm, _) => Result(Math.Pow(10, -vm.Digits)));
        // Only the mode in argument 1 is read; the symbol is ignored and quotes always come from
        // the current context. Spread is converted to points: Ask 1.10012, Bid 1.10000 and 5
        // digits give about 12. Unknown modes return 0.0.
        Register("MarketInfo", (vm, a) =>
        {
            int mark = AsInt(a, 1);
            return mark switch
            {
                9 => Result(vm.Bid), 10 => Result(vm.Ask), 13 => Result((vm.Ask - vm.Bid) * Math.Pow(10, vm.Digits)),
                11 => Result(Math.Pow(10, -vm.Digits)), 12 => Result(vm.Digits), _ => Result(0.0)
            };
        });
        // Bars
        Register("Bars", (vm, _) => Result(vm.BarCount));
        // The bar accessors skip symbol and timeframe and read only the shift from argument 2.
        Register("Close", (vm, a) => Result(vm.GetBar(AsInt(a, 2)).Close));
        Register("Open", (vm, a) => Result(vm.GetBar(AsInt(a, 2)).Open));
        Register("High", (vm, a) => Result(vm.GetBar(AsInt(a, 2)).High));
        Register("Low", (vm, a) => Result(vm.GetBar(AsInt(a, 2)).Low));
        // Bar time becomes whole seconds since the Unix epoch, truncated to int.
        Register("Time", (vm, a) => Result((int)vm.GetBar(AsInt(a, 2)).Time.Subtract(DateTime.UnixEpoch).TotalSeconds));
        Register("iVolume", (vm, a) => Result((int)vm.GetBar(AsInt(a, 2)).Volume));
        // Uses the machine's UTC clock, not the bar data.
        Register("TimeCurrent", (vm, _) => Result((int)DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalSeconds));
        // Indicators
        Register("iMA", (vm, a) => { var period = AsInt(a, 2); int sh = AsInt(a, 6); return Result(Indicators.Ma(vm, period, sh)); });
        Register("iRSI", (vm, a) => { var period = AsInt(a, 2); int sh = AsInt(a, 4); return Result(Indicators.Rsi(vm, period, sh)); });
        Register("iMACD", (vm, a) => { int fast=AsInt(a,2),slow=AsInt(a,3);int signal=AsInt(a,4),mode=AsInt(a,6),sh=AsInt(a,7);return Result(Indicators.Macd(vm, fast, slow, signal, mode, sh)); });
        Register("iBands", (vm, a) => { int period=AsInt(a,2);double dev=AsDouble(a,3);int mode=AsInt(a,6),sh=AsInt(a,7);return Result(Indicators.Bands(vm, period, dev, mode, sh)); });
        Register("iStochastic", (vm, a) => { int k=AsInt(a,2),mode=AsInt(a,7),sh=AsInt(a,8); return Result(Indicators.Stochastic(vm, k, mode, sh)); });
        Register("iATR", (vm, a) => { int period=AsInt(a,2),sh=AsInt(a,3); return Result(Indicators.Atr(vm, period, sh)); });
        // Orders
        Register("OrdersTotal", (vm, _) => Result(vm.OpenOrdersCount));
        // The selection is held in the context and read back by the Order* accessors below.
        Register("OrderSelect", (vm, a) => { var id=AsInt(a,0);var idx=AsInt(a,1);return Result(vm.OrderSelect(id, idx)); });
        // Each accessor reads the current selection and returns 0, 0.0 or "" when nothing is
        // selected.
        Register("OrderTicket", (vm, _) => Result(vm.Sel?.Ticket ?? 0));
        Register("OrderType", (vm, _) => Result(vm.SelOrderType));
        Register("OrderLots", (vm, _) => Result(vm.Sel?.Lots ?? 0.0));
        Register("OrderOpenPrice", (vm, _) => Result(vm.Sel?.OpenPrice ?? 0.0));
        Register("OrderClosePrice", (vm, _) => Result(vm.Sel?.ClosePrice ?? 0.0));
        Register("OrderProfit", (vm, _) => Result(vm.Sel?.Profit ?? 0.0));
        Register("OrderStopLoss", (vm, _) => Result(vm.Sel?.StopLoss ?? 0.0));
        Register("OrderTakeProfit", (vm, _) => Result(vm.Sel?.TakeProfit ?? 0.0));
        Register("OrderSymbol", (vm, _) => Result(vm.Sel?.Symbol ?? ""));
        Register("OrderMagicNumber", (vm, _) => Result(0));
        Register("OrderComment", (vm, _) => Result(vm.Sel?.Comment ?? ""));
        // Symbol, type, lots and price are always read, and argument 4 is skipped. Stop loss, take
        // profit and comment are read only when the call supplies them.
        Register("OrderSend", async (vm, a) => { var sym=AsString(a,0);var t=AsInt(a,1);var lots=AsDouble(a,2);var prc=AsDouble(a,3);var sl=a.Length>5?AsDouble(a,5):0;var tp=a.Length>6?AsDouble(a,6):0;var comment=a.Length>7?AsString(a,7):"";return await vm.OrderSendAsync(sym,t,lots,prc,sl,tp,comment); });
        // Reads only the ticket and the price in argument 2, skipping argument 1. A missing price
        // is passed as 0.0.
        Register("OrderClose", async (vm, a) => { var t=AsInt(a,0);var prc=a.Length>2?AsDouble(a,2):0.0;return await vm.OrderCloseAsync(t, prc); });
        Register("OrderModify", async (vm, a) => { var t=AsInt(a,0);var price=AsDouble(a,1);var sl=AsDouble(a,2);var tp=AsDouble(a,3);return await vm.OrderModifyAsync(t, price, sl, tp); });
        Register("OrderDelete", async (vm, a) => { var t=AsInt(a,0);return await vm.OrderCloseAsync(t, 0.0); });
        // Account
        Register("AccountBalance", (vm, _) => Result(vm.AccountBalance));
        Register("AccountEquity", (vm, _) => Result(vm.AccountEquity));
        Register("AccountMargin", (vm, _) => Result(vm.AccountMargin));
        Register("AccountFreeMargin", (vm, _) => Result(vm.AccountFreeMargin));
        Register("AccountLogin", (vm, _) => Result(vm.AccountLogin));
        Register("AccountLeverage", (vm, _) => Result(vm.AccountLeverage));
        // Math
        Register("NormalizeDouble", (vm, a) => Result(Math.Round(AsDouble(a, 0), AsInt(a, 1))));
        Register("MathAbs", (vm, a) => Result(Math.Abs(AsDouble(a,0))));
        Register("MathMin", (vm, a) => Result(Math.Min(AsDouble(a,0), AsDouble(a,1))));
        Register("MathMax", (vm, a) => Result(Math.Max(AsDouble(a,0), AsDouble(a,1))));
        Register("MathFloor", (vm, a) => Result(Math.Floor(AsDouble(a,0))));
        Register("MathCeil", (vm, a) => Result(Math.Ceiling(AsDouble(a,0))));
        Register("MathRound", (vm, a) => Result(Math.Round(AsDouble(a,0))));
        Register("MathSqrt", (vm, a) => Result(Math.Sqrt(AsDouble(a,0))));
        Register("MathLog", (vm, a) => Result(Math.Log(AsDouble(a,0))));
        Register("MathPow", (vm, a) => Result(Math.Pow(AsDouble(a,0), AsDouble(a,1))));
        Register("MathSin", (vm, a) => Result(Math.Sin(AsDouble(a,0))));
        Register("MathCos", (vm, a) => Result(Math.Cos(AsDouble(a,0))));
        Register("MathTan", (vm, a) => Result(Math.Tan(AsDouble(a,0))));
        Register("MathMod", (vm, a) => Result(AsDouble(a,0) % AsDouble(a,1)));
        // Creates a new Random on each call. Next's upper bound is exclusive, so values range from
        // 0 to 32766.
        Register("MathRand", (vm, _) => Result(new Random().Next(0, 32767)));
        // Misc
        Register("Print", (vm, a) => { vm.Log("PRINT", Concat(a)); return Result(0); });
        Register("Alert", (vm, a) => { vm.Log("ALERT", Concat(a)); return Result(0); });
        Register("Comment", (vm, a) => { vm.Log("COMMENT", Concat(a)); return Result(0); });
        Register("StringConcatenate", (vm, a) => Result(Concat(a)));
        Register("IntegerToString", (vm, a) => Result(AsInt(a,0).ToString()));
        // Defaults to 8 decimals when no count is given, while DoubleToString below defaults to 4.
        // Both format with the invariant culture, so 1.5 with 2 digits gives "1.50".
        Register("DoubleToStr", (vm, a) => { int digits = a.Length > 1 ? AsInt(a, 1) : 8; return Result(AsDouble(a, 0).ToString("F" + digits.ToString(), CultureInfo.InvariantCulture)); });
        Register("DoubleToString", (vm, a) => { double v=AsDouble(a,0); int digits=a.Length>1?AsInt(a,1):4; return Result(v.ToString("F" + digits.ToString(), CultureInfo.InvariantCulture)); });
        Register("StrToDouble", (vm, a) => Result(AsDouble(a, 0)));
        Register("StrToInteger", (vm, a) => Result(AsInt(a, 0)));
        // A null or missing argument has length 0.
        Register("StringLen", (vm, a) => Result(AsString(a,0).Length));
    }
}
