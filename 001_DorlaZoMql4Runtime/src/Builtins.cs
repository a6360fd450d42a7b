/*
 * Resolves MQL4 builtin names to async implementations that run against a VmContext, and gives
 * each name a stable integer index. Names and Lookup together act as an append-only name table.
 * Every registration also calls Index, so each implemented builtin has an index as well as an
 * entry in Impls. Constants are exposed as zero-argument builtins that return a fixed value.
 * Synchronous lambdas are wrapped into completed tasks. The AsInt, AsDouble and AsString helpers
 * coerce loosely typed VM arguments, and missing or null arguments become 0 or "".
 */
using System.Globalization;
using System.Threading.Tasks;

namespace DorlaZo.Mql4Runtime;

/// <summary>
/// MQL4 builtin function registry. Functions a program calls but that aren't defined in
/// the source are resolved against these by name.
/// </summary>
public static class Builtins
{
    /// <summary>Builtin name → compile-time index (registered by the compiler).</summary>
    private static readonly List<string> Names = new();
    /// <summary>
    /// Kept in step with Names: whenever Lookup maps a name to i, Names[i] holds that same name.
    /// </summary>
    private static readonly Dictionary<string, int> Lookup = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the existing index for a known name, or appends the name. For example, with 3 names
    /// already present a new name gets 3, and every later call with that name returns 3.
    /// </summary>
    public static int Index(string name)
    {
        if (Lookup.TryGetValue(name, out var i)) return i;
        i = Names.Count;
        Names.Add(name);
        Lookup[name] = i;
        return i;
    }

    /// <summary>
    /// Out-of-range indices render as a placeholder rather than throwing; with 5 names, index 7
    /// gives "&lt;7&gt;".
    /// </summary>
    public static string Name(int idx) => idx < Names.Count ? Names[idx] : $"<{idx}>";

    /// <summary>Concrete implementations, raw delegate form.</summary>
    private static readonly Dictionary<string, Func<VmContext, object?[], Task<object?>>> Impls = new(StringComparer.Ordinal);

    /// <summary>
    /// Field initializers run before this body, so Names, Lookup and Impls already exist here. The
    /// order of these calls fixes the indices the builtins receive, with constants first.
    /// </summary>
    static Builtins()
    {
        // ---- Constants / market info -------------------------------------------
        Const("__const_NULL", null);       // MQL4's NULL constant
        // Each constant is a builtin named "__const_" plus the MQL4 name, and it returns its value
        // on every call.
        Const("__const_OP_BUY", 0);         // MQL4's order types
        Const("__const_OP_SELL", 1);
        Const("__const_OP_BUYLIMIT", 2);
        Const("__const_OP_SELLLIMIT", 3);
        Const("__const_OP_BUYSTOP", 4);
        Const("__const_OP_SELLSTOP", 5);
        Const("__const_SELECT_BY_POS", 0);          // OrderSelect modes
        Const("__const_SELECT_BY_TICKET", 1);
        Const("__const_MODE_TRADES", 0);
        Const("__const_MODE_HISTORY", 1);
        Const("__const_MODE_SMA", 0);               // iMA modes
        Const("__const_MODE_EMA", 1);
        Const("__const_MODE_SMMA", 2);
        Const("__const_MODE_LWMA", 3);
        Const("__const_MODE_MAIN", 0);              // iMACD lines
        Const("__const_MODE_SIGNAL", 1);
        Const("__const_MODE_UPPER", 1);             // iBands bands
        Const("__const_MODE_LOWER", 2);
        Const("__const_PRICE_CLOSE", 0);            // iMA applied prices
        Const("__const_PRICE_OPEN", 1);
        Const("__const_PRICE_HIGH", 2);
        Const("__const_PRICE_LOW", 3);
        Const("__const_PRICE_MEDIAN", 4);
        Const("__const_PRICE_TYPICAL", 5);
        Const("__const_PRICE_WEIGHTED", 6);
        // Timeframe constants are in minutes, the same units MinutesForTf returns, so Period() ==
        // PERIOD_H1 holds when the context timeframe is "H1".
        Const("__const_PERIOD_M1", 1);              // timeframes in minutes
        Const("__const_PERIOD_M5", 5);
        Const("__const_PERIOD_M15", 15);
        Const("__const_PERIOD_M30", 30);
        Const("__const_PERIOD_H1", 60);
        Const("__const_PERIOD_H4", 240);
        Const("__const_PERIOD_D1", 1440);
        Const("__const_PERIOD_W1", 10080);
        Const("__const_PERIOD_MN1", 43200);
        // Named colors used by SetIndexStyle — most EAs don't draw, so these
        // just resolve to 0 (invisible) rather than failing as unknown builtins.
        foreach (var c in new[] { "Green", "Red", "Blue", "Yellow", "White", "Black", "Aqua", "Lime", "Orange",
                                  "Magenta", "Gray", "Silver", "Maroon", "Olive", "Navy", "Purple", "Teal", "Pink",
                                  "Lavender", "Beige", "Crimson", "DarkGray", "DarkRed", "DodgerBlue", "ForestGreen",
                                  "Gold", "HotPink", "LightSalmon", "LimeGreen", "MediumBlue", "OrangeRed",
                                  "RoyalBlue", "Salmon", "SkyBlue", "Tan", "Tomato", "Turquoise", "Violet",
                                  "Wheat", "YellowGreen", "CLR_NONE" })
            Const("__const_" + c, 0);

        Register("Bid", (ctx, _) => Ret(ctx.Bid));
        Register("Ask", (ctx, _) => Ret(ctx.Ask));
        Register("Symbol", (ctx, _) => Ret(ctx.Symbol));
        // Converts the context's timeframe string to minutes; unrecognized strings give 60.
        Register("Period", (ctx, _) => Ret(MinutesForTf(ctx.Timeframe)));
        Register("Digits", (ctx, _) => Ret(ctx.Digits));
        // 10 to the power of minus Digits; with Digits 5 this is 0.00001.
        Register("Point", (ctx, _) => Ret(Math.Pow(10, -ctx.Digits)));
        Register("MarketInfo", (ctx, a) =>
        {
            // The mode comes from argument 1, and argument 0 is not read, so quotes always come
            // from the current context.
            var m = AsInt(a, 1);
            // Spread is expressed in points: Ask 1.10012, Bid 1.10000 and Digits 5 give 0.00012 ×
            // 100000 ≈ 12, as a double. Unlisted modes return 0.0.
            return m switch
            {
                9 /*MODE_BID*/ => Ret(ctx.Bid),
                10 /*MODE_ASK*/ => Ret(ctx.Ask),
                13 /*MODE_SPREAD*/ => Ret((ctx.Ask - ctx.Bid) * Math.Pow(10, ctx.Digits)),
                11 /*MODE_POINT*/ => Ret(Math.Pow(10, -ctx.Digits)),
                12 /*MODE_DIGITS*/ => Ret(ctx.Digits),
                _ => Ret(0.0)
            };
        });

        // ---- Series & indicators ------------------------------------------------
        Register("Bars", (ctx, _) => Ret(ctx.BarCount));
        // The shift is read from argument 2, and arguments 0 and 1 are not read, so every series
        // call reads the context's own bars through GetBar.
        Register("iClose", (ctx, a) => Ret(ctx.GetBar(AsInt(a, 2)).Close));
        Register("iOpen", (ctx, a) => Ret(ctx.GetBar(AsInt(a, 2)).Open));
        Register("iHigh", (ctx, a) => Ret(ctx.GetBar(AsInt(a, 2)).High));
        Register("iLow", (ctx, a) => Ret(ctx.GetBar(AsInt(a, 2)).Low));
        // Bar time as whole seconds since the Unix epoch, truncated to int; the DateTime Kind of
        // Time is not taken into account.
        Register("iTime", (ctx, a) => Ret((int)ctx.GetBar(AsInt(a, 2)).Time.Subtract(DateTime.UnixEpoch).TotalSeconds));
        Register("iVolume", (ctx, a) => Ret((int)ctx.GetBar(AsInt(a, 2)).Volume));
        // Uses the wall clock in UTC, not the time of the current bar.
        Register("TimeCurrent", (ctx, _) => Ret((int)DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalSeconds));
        // Only arguments 2 and 6 reach Indicators.Sma; arguments 3 to 5 are not read.
        Register("iMA", (ctx, a) => Ret(Indicators.Sma(ctx, AsInt(a, 2), AsInt(a, 6))));
        Register("iRSI", (ctx, a) => Ret(Indicators.Rsi(ctx, AsInt(a, 2), AsInt(a, 4))));
        Register("iMACD", (ctx, a) => Ret(Indicators.Macd(ctx, AsInt(a, 2), AsInt(a, 3), AsInt(a, 4), AsInt(a, 6), AsInt(a, 7))));
        Register("iBands", (ctx, a) => Ret(Indicators.Bbands(ctx, AsInt(a, 2), AsDouble(a, 3), AsInt(a, 6), AsInt(a, 7))));
        Register("iStochastic", (ctx, a) => Ret(Indicators.Stoch(ctx, AsInt(a, 2), AsInt(a, 7), AsInt(a, 8))));
        Register("iATR", (ctx, a) => Ret(Indicators.Atr(ctx, AsInt(a, 2), AsInt(a, 3))));
        // Indicator plot output; the remaining indicator setup calls are accepted and ignored.
        Register("SetIndexValue", (ctx, a) => { ctx.SetPlot(AsInt(a, 0), AsDouble(a, 1)); return Ret(0); });
        // Returns true so scripts that check the result of buffer binding carry on; the other
        // setup calls return 0 and do nothing.
        Register("SetIndexBuffer", (_, _) => Ret(true));
        Register("IndicatorBuffers", (_, _) => Ret(0));
        Register("IndicatorShortName", (_, _) => Ret(0));
        Register("IndicatorDigits", (_, _) => Ret(0));
        Register("SetIndexStyle", (_, _) => Ret(0));
        Register("SetIndexLabel", (_, _) => Ret(0));
        Register("SetIndexDrawBegin", (_, _) => Ret(0));

        // ---- Account / orders ----------------------------------------------------
        Register("OrdersTotal", (ctx, _) => Ret(ctx.OpenOrdersCount));
        // Passes the index or ticket and the select mode to the context. The resulting selection
        // is what ctx.Sel and SelOrderType expose to the Order* accessors below.
        Register("OrderSelect", (ctx, a) => Ret(ctx.OrderSelect(AsInt(a, 0), AsInt(a, 1))));
        // With no order selected (Sel null), each accessor falls back to 0, 0d or "".
        Register("OrderTicket", (ctx, _) => Ret(ctx.Sel?.Ticket ?? 0));
        Register("OrderType", (ctx, _) => Ret(ctx.SelOrderType));
        Register("OrderLots", (ctx, _) => Ret(ctx.Sel?.Lots ?? 0d));
        Register("OrderOpenPrice", (ctx, _) => Ret(ctx.Sel?.OpenPrice ?? 0d));
        Register("OrderClosePrice", (ctx, _) => Ret(ctx.Sel?.ClosePrice ?? 0d));
        Register("OrderProfit", (ctx, _) => Ret(ctx.Sel?.Profit ?? 0d));
        Register("OrderStopLoss", (ctx, _) => Ret(ctx.Sel?.StopLoss ?? 0d));
        Register("OrderTakeProfit", (ctx, _) => Ret(ctx.Sel?.TakeProfit ?? 0d));
        Register("OrderSymbol", (ctx, _) => Ret(ctx.Sel?.Symbol ?? ""));
        // Always returns 0, whatever order is selected.
        Register("OrderMagicNumber", (ctx, _) => Ret(0));
        Register("OrderComment", (ctx, _) => Ret(ctx.Sel?.Comment ?? ""));
        // Arguments are symbol, command, volume and price. Argument 4 is skipped. Stop loss, take
        // profit and comment are optional by array length and default to 0, 0 and "".
        Register("OrderSend", async (ctx, a) => await ctx.OrderSendAsync(AsString(a, 0), AsInt(a, 1), AsDouble(a, 2), AsDouble(a, 3),
                                                                         a.Length > 5 ? AsDouble(a, 5) : 0, a.Length > 6 ? AsDouble(a, 6) : 0, a.Length > 7 ? AsString(a, 7) : ""));
        // Lots and price are optional and default to 0 when not supplied.
        Register("OrderClose", async (ctx, a) => await ctx.OrderCloseAsync(AsInt(a, 0), a.Length > 1 ? AsDouble(a, 1) : 0, a.Length > 2 ? AsDouble(a, 2) : 0));
        Register("OrderModify", async (ctx, a) => await ctx.OrderModifyAsync(AsInt(a, 0), AsDouble(a, 1), AsDouble(a, 2), AsDouble(a, 3)));
        // Routed to OrderCloseAsync with lots and price both 0.
        Register("OrderDelete", async (ctx, a) => await ctx.OrderCloseAsync(AsInt(a, 0), 0, 0));
        Register("GetLastError", (ctx, _) => Ret(ctx.GetLastErrorAndReset()));
        Register("IsTradeContextBusy", (ctx, _) => Ret(ctx.IsTradeContextBusy()));
        // Values come from Mt4Error, so scripts comparing GetLastError() results against these
        // constants use the same numbers the context reports.
        Const("__const_ERR_NO_ERROR", Mt4Error.ERR_NO_ERROR);          // MQL4 trade error codes
        Const("__const_ERR_INVALID_STOPS", Mt4Error.ERR_INVALID_STOPS);
        Const("__const_ERR_INVALID_TRADE_VOLUME", Mt4Error.ERR_INVALID_TRADE_VOLUME);
        Const("__const_ERR_MARKET_CLOSED", Mt4Error.ERR_MARKET_CLOSED);
        Const("__const_ERR_TRADE_NOT_ALLOWED", Mt4Error.ERR_TRADE_NOT_ALLOWED);
        Const("__const_ERR_NOT_ENOUGH_MONEY", Mt4Error.ERR_NOT_ENOUGH_MONEY);
        Const("__const_ERR_OFF_QUOTES", Mt4Error.ERR_OFF_QUOTES);
        Const("__const_ERR_REQUOTE", Mt4Error.ERR_REQUOTE);
        Const("__const_ERR_TRADE_CONTEXT_BUSY", Mt4Error.ERR_TRADE_CONTEXT_BUSY);

        // ---- Account info (MQL4 account functions) ---------------------------------
        Register("AccountBalance", (ctx, _) => Ret(ctx.AccountBalance));
        Register("AccountEquity", (ctx, _) => Ret(ctx.AccountEquity));
        Register("AccountMargin", (ctx, _) => Ret(ctx.AccountMargin));
        Register("AccountFreeMargin", (ctx, _) => Ret(ctx.AccountFreeMargin));
        Register("AccountNumber", (ctx, _) => Ret(ctx.AccountLogin));
        Register("AccountLeverage", (ctx, _) => Ret(ctx.AccountLeverage));

        // Math.Round uses banker's rounding by default, so NormalizeDouble(2.5, 0) gives 2. It
        // throws ArgumentOutOfRangeException when digits fall outside 0 to 15.
        Register("NormalizeDouble", (ctx, a) => Ret(Math.Round(AsDouble(a, 0), AsInt(a, 1))));
        Register("MathAbs", (ctx, a) => Ret(Math.Abs(AsDouble(a, 0))));
        Register("MathMin", (ctx, a) => Ret(Math.Min(AsDouble(a, 0), AsDouble(a, 1))));
        Register("MathMax", (ctx, a) => Ret(Math.Max(AsDouble(a, 0), AsDouble(a, 1))));
        Register("MathFloor", (ctx, a) => Ret(Math.Floor(AsDouble(a, 0))));
        Register("MathCeil", (ctx, a) => Ret(Math.Ceiling(AsDouble(a, 0))));
        // Banker's rounding: 0.5 gives 0 and 1.5 gives 2.
        Register("MathRound", (ctx, a) => Ret(Math.Round(AsDouble(a, 0))));
        Register("MathSqrt", (ctx, a) => Ret(Math.Sqrt(AsDouble(a, 0))));
        Register("MathLog", (ctx, a) => Ret(Math.Log(AsDouble(a, 0))));
        Register("MathPow", (ctx, a) => Ret(Math.Pow(AsDouble(a, 0), AsDouble(a, 1))));
        Register("MathSin", (ctx, a) => Ret(Math.Sin(AsDouble(a, 0))));
        Register("MathCos", (ctx, a) => Ret(Math.Cos(AsDouble(a, 0))));
        Register("MathTan", (ctx, a) => Ret(Math.Tan(AsDouble(a, 0))));
        // The C# % on doubles keeps the sign of the dividend: -7 % 3 gives -1.
        Register("MathMod", (ctx, a) => Ret(AsDouble(a, 0) % AsDouble(a, 1)));
        // A new Random is created on each call; the upper bound is exclusive, which gives 0 to
        // 32767.
        Register("MathRand", (ctx, a) => Ret(new Random().Next(0, 32768)));  // MQL4: MathRand() default 0..32767

        // ---- Misc -------------------------------------------------------------------
        Register("Print", (ctx, a) => { ctx.Log("PRINT", JoinArgs(a)); return Ret(0); });
        // Print, Comment and Alert all go to ctx.Log, each with its own tag. Their arguments are
        // concatenated with no separator.
        Register("Comment", (ctx, a) => { ctx.Log("COMMENT", JoinArgs(a)); return Ret(0); });
        Register("Alert", (ctx, a) => { ctx.Log("ALERT", JoinArgs(a)); return Ret(0); });
        Register("StringConcatenate", (ctx, a) => Ret(JoinArgs(a)));
        // The value passes through AsInt first, so 3.9 becomes "3".
        Register("IntegerToString", (ctx, a) => Ret(AsInt(a, 0).ToString()));
        Register("DoubleToString", (ctx, a) =>
        {
            var d = AsDouble(a, 0);
            // DoubleToString defaults to 8 decimals, but DoubleToStr below defaults to 4. Both
            // use invariant formatting, so the decimal point is always '.'.
            var prec = a.Length > 1 ? AsInt(a, 1) : 8;
            // "F" plus the precision gives fixed-point output; 1.5 with the default becomes
            // "1.50000000".
            return Ret(d.ToString("F" + prec, CultureInfo.InvariantCulture));
        });
        Register("DoubleToStr", (ctx, a) =>
        {
            var d = AsDouble(a, 0);
            // With the default of 4 decimals, 1.23456 becomes "1.2346".
            return Ret(d.ToString("F" + (a.Length > 1 ? AsInt(a, 1) : 4), CultureInfo.InvariantCulture));
        });
        // double.Parse throws FormatException on text it cannot read, and the exception is raised
        // from the call rather than yielding 0.
        Register("StringToDouble", (ctx, a) => Ret(double.Parse(AsString(a, 0), CultureInfo.InvariantCulture)));
        // Parsed with the current culture; text such as "1.5" makes int.Parse throw.
        Register("StringToInteger", (ctx, a) => Ret(int.Parse(AsString(a, 0))));
        Register("StringLen", (ctx, a) => Ret(AsString(a, 0).Length));
        // Returns 0 when the first argument is missing or is not an Mql4Array.
        Register("ArraySize", (ctx, a) => Ret(a.Length > 0 && a[0] is Mql4Array arr ? arr.Length : 0));
        Register("ArrayResize", (ctx, a) =>
        {
            if (a.Length > 0 && a[0] is Mql4Array rs)
            {
                // Resizes to the requested length, then reports the array's resulting Length.
                rs.Resize(AsInt(a, 1));
                return Ret(rs.Length);
            }
            return Ret(0);
        });
        Register("ArrayInitialize", (ctx, a) =>
        {
            if (a.Length > 0 && a[0] is Mql4Array arr)
            {
                // The fill type follows ElemType: "int" arrays get AsInt (2.7 becomes 2), and all
                // others get a double. The same boxed value is stored in every slot.
                object? fill = arr.ElemType == "int" ? (object)AsInt(a, 1) : AsDouble(a, 1);
                for (int i = 0; i < arr.Length; i++) arr.Elements[i] = fill;
                return Ret(arr.Length);
            }
            return Ret(0);
        });
    }

    /// <summary>
    /// The closure captures value, so every call returns that same object.
    /// </summary>
    private static void Const(string name, object? value) =>
        Register(name, (_, _) => Ret(value));

    /// <summary>
    /// impl runs before Task.FromResult, so an exception from a synchronous builtin is thrown
    /// directly from the delegate call rather than stored in a faulted task.
    /// </summary>
    private static void Register(string name, Func<VmContext, object?[], object?> impl) =>
        Register(name, (ctx, a) => Task.FromResult(impl(ctx, a)));

    /// <summary>
    /// Registering a name again replaces its implementation, but Index keeps the index from the
    /// first registration.
    /// </summary>
    private static void Register(string name, Func<VmContext, object?[], Task<object?>> impl)
    {
        Index(name);
        Impls[name] = impl;
    }

    /// <summary>The implementation for a builtin name, or null if not implemented (the VM returns null then).</summary>
    public static Func<VmContext, object?[], Task<object?>>? GetImpl(string name) =>
        Impls.TryGetValue(name, out var f) ? f : null;

    private static Task<object?> Ret(object? v) => Task.FromResult<object?>(v);

    /// <summary>
    /// Missing or null arguments give 0. Doubles truncate toward zero (-2.7 gives -2), bools give 1
    /// or 0, unparsable strings give 0, and any other type gives 0.
    /// </summary>
    public static int AsInt(object?[] a, int i) => i < a.Length && a[i] is not null
        ? a[i] switch { int x => x, double x => (int)x, bool x => x ? 1 : 0, string x => int.TryParse(x, out var n) ? n : 0, _ => 0 } : 0;

    /// <summary>
    /// Strings are parsed with invariant culture and float style, so "1e3" gives 1000.0 and "abc"
    /// gives 0.
    /// </summary>
    public static double AsDouble(object?[] a, int i) => i < a.Length && a[i] is not null
        ? a[i] switch { int x => x, double x => x, bool x => x ? 1 : 0, string x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0, _ => 0 } : 0;

    /// <summary>
    /// Uses the value's own ToString, so a double argument is formatted with the current culture.
    /// </summary>
    public static string AsString(object?[] a, int i) => i < a.Length && a[i] is not null ? a[i]!.ToString() ?? "" : "";

    private static string JoinArgs(object?[] a)
    {
        var parts = new string[a.Length];
        // Null arguments become empty strings; ("a", 1, null) joins to "a1".
        for (int i = 0; i < a.Length; i++) parts[i] = a[i]?.ToString() ?? "";
        return string.Concat(parts);
    }

    /// <summary>
    /// Maps a timeframe name to minutes, matching the PERIOD_* constants. Any other string,
    /// including lowercase forms, gives 60.
    /// </summary>
    private static int MinutesForTf(string tf) => tf switch
    {
        "M1" => 1, "M5" => 5, "M15" => 15, "M30" => 30, "H1" => 60, "H4" => 240,
        "D1" => 1440, "W1" => 10080, "MN1" => 43200, _ => 60,
    };
}
