/*
 * Supplies MQL4 editor help from fixed tables: keywords, built-in function and variable
 * signatures, constants, short descriptions and code snippets. Completion lists are built from
 * those tables plus identifiers taken from the current source, and snippet bodies are later
 * expanded into indented text with a caret offset. Call tips work in steps: FindEnclosingCall
 * finds the function name and argument index at the caret, LookupSignature and ParseSignature
 * split the matching signature, and BuildSignatureHeader renders it with the active argument
 * highlighted. Hover text comes from the same tables. All shared data lives in static readonly
 * fields set up once when the type initializes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;

namespace DorlaZo.DesktopMac.Shared;

/// <summary>
/// MQL4 language-service logic used by the Editor (completion/hover/signature).
/// </summary>
public static class Mql4Intellisense
{
    /// <summary>
    /// Full keyword list offered in completion and checked by IsKeyword through KeywordSet; the
    /// type names here are repeated in TypeKeywords so completion can tag them as types rather than
    /// plain keywords.
    /// </summary>
    public static readonly string[] Keywords =
    {
        "int","double","string","bool","datetime","color","void","char","short","long",
        "uchar","ushort","uint","ulong","float","extern","input","static","const","sinput",
        "if","else","for","while","do","switch","case","default","break","continue","return",
        "true","false","struct","class","enum","new","delete","this"
    };

    /// <summary>
    /// Subset of Keywords that IsType checks; BuildCompletionData gives any keyword found here the
    /// Type kind. A name added here but not to Keywords never reaches completion, since only
    /// Keywords is iterated.
    /// </summary>
    private static readonly HashSet<string> TypeKeywords = new(StringComparer.Ordinal)
    {
        "int","double","string","bool","datetime","color","void","char","short","long",
        "uchar","ushort","uint","ulong","float"
    };

    /// <summary>
    /// Each entry pairs a name with display text. Text containing '(' marks a callable function,
    /// while entries like "double Bid" or "double Close[]" are predefined variables:
    /// LookupSignature returns null for them and completion tags them Variable. Names must stay
    /// unique because BuiltinFunctions is built from this list.
    /// </summary>
    public static readonly (string Name, string Signature)[] BuiltinFunctionList =
    {
        // Trading
        ("OrderSend",      "int OrderSend(string symbol, int cmd, double volume, double price, int slippage, double stoploss, double takeprofit, string comment=\"\", int magic=0, datetime expiration=0, color arrow=clrNONE)"),
        ("OrderClose",     "bool OrderClose(int ticket, double lots, double price, int slippage, color arrow=clrNONE)"),
        ("OrderModify",    "bool OrderModify(int ticket, double price, double stoploss, double takeprofit, datetime expiration, color arrow=clrNONE)"),
        ("OrderDelete",    "bool OrderDelete(int ticket, color arrow=clrNONE)"),
        ("OrderSelect",    "bool OrderSelect(int index, int select, int pool=MODE_TRADES)"),
        ("OrdersTotal",    "int OrdersTotal()"),
        ("OrdersHistoryTotal", "int OrdersHistoryTotal()"),
        ("OrderTicket",    "int OrderTicket()"),
        ("OrderType",      "int OrderType()"),
        ("OrderLots",      "double OrderLots()"),
        ("OrderOpenPrice", "double OrderOpenPrice()"),
        ("OrderClosePrice","double OrderClosePrice()"),
        ("OrderStopLoss",  "double OrderStopLoss()"),
        ("OrderTakeProfit","double OrderTakeProfit()"),
        ("OrderProfit",    "double OrderProfit()"),
        ("OrderSymbol",    "string OrderSymbol()"),
        ("OrderMagicNumber","int OrderMagicNumber()"),
        ("OrderOpenTime",  "datetime OrderOpenTime()"),
        ("OrderCloseTime", "datetime OrderCloseTime()"),
        ("OrderComment",   "string OrderComment()"),

        // Indicators
        ("iMA",            "double iMA(string symbol, int timeframe, int period, int ma_shift, int ma_method, int applied_price, int shift)"),
        ("iRSI",           "double iRSI(string symbol, int timeframe, int period, int applied_price, int shift)"),
        ("iMACD",          "double iMACD(string symbol, int timeframe, int fast_ema, int slow_ema, int signal, int applied_price, int mode, int shift)"),
        ("iStochastic",    "double iStochastic(string symbol, int timeframe, int Kperiod, int Dperiod, int slowing, int method, int price_field, int mode, int shift)"),
        ("iBands",         "double iBands(string symbol, int timeframe, int period, double deviation, int bands_shift, int applied_price, int mode, int shift)"),
        ("iADX",           "double iADX(string symbol, int timeframe, int period, int applied_price, int mode, int shift)"),
        ("iATR",           "double iATR(string symbol, int timeframe, int period, int shift)"),
        ("iCCI",           "double iCCI(string symbol, int timeframe, int period, int applied_price, int shift)"),
        ("iMomentum",      "double iMomentum(string symbol, int timeframe, int period, int applied_price, int shift)"),
        ("iSAR",           "double iSAR(string symbol, int timeframe, double step, double maximum, int shift)"),
        ("iStdDev",        "double iStdDev(string symbol, int timeframe, int period, int ma_shift, int ma_method, int applied_price, int shift)"),
        ("iCustom",        "double iCustom(string symbol, int timeframe, string name, ..., int mode, int shift)"),

        // Bar data
        ("iClose",         "double iClose(string symbol, int timeframe, int shift)"),
        ("iOpen",          "double iOpen(string symbol, int timeframe, int shift)"),
        ("iHigh",          "double iHigh(string symbol, int timeframe, int shift)"),
        ("iLow",           "double iLow(string symbol, int timeframe, int shift)"),
        ("iTime",          "datetime iTime(string symbol, int timeframe, int shift)"),
        ("iVolume",        "double iVolume(string symbol, int timeframe, int shift)"),
        ("iBars",          "int iBars(string symbol, int timeframe)"),
        ("iBarShift",      "int iBarShift(string symbol, int timeframe, datetime time, bool exact=false)"),
        ("iHighest",       "int iHighest(string symbol, int timeframe, int type, int count, int start)"),
        ("iLowest",        "int iLowest(string symbol, int timeframe, int type, int count, int start)"),

        // Market info / account
        ("MarketInfo",     "double MarketInfo(string symbol, int type)"),
        ("SymbolInfoDouble","double SymbolInfoDouble(string symbol, int prop_id)"),
        ("Symbol",         "string Symbol()"),
        ("Period",         "int Period()"),
        ("Point",          "double Point"),
        ("Digits",         "int Digits"),
        ("Bid",            "double Bid"),
        ("Ask",            "double Ask"),
        ("Bars",           "int Bars"),
        ("Volume",         "double Volume[]"),
        ("Close",          "double Close[]"),
        ("Open",           "double Open[]"),
        ("High",           "double High[]"),
        ("Low",            "double Low[]"),
        ("Time",           "datetime Time[]"),
        ("AccountBalance", "double AccountBalance()"),
        ("AccountEquity",  "double AccountEquity()"),
        ("AccountFreeMargin","double AccountFreeMargin()"),
        ("AccountMargin",  "double AccountMargin()"),
        ("AccountProfit",  "double AccountProfit()"),
        ("AccountLeverage","int AccountLeverage()"),
        ("AccountNumber",  "int AccountNumber()"),

        // Math
        ("MathAbs",        "double MathAbs(double value)"),
        ("MathMax",        "double MathMax(double value1, double value2)"),
        ("MathMin",        "double MathMin(double value1, double value2)"),
        ("MathRound",      "double MathRound(double value)"),
        ("MathFloor",      "double MathFloor(double value)"),
        ("MathCeil",       "double MathCeil(double value)"),
        ("MathSqrt",       "double MathSqrt(double value)"),
        ("MathPow",        "double MathPow(double base, double exponent)"),
        ("MathRand",       "int MathRand()"),
        ("MathMod",        "double MathMod(double value, double value2)"),
        ("NormalizeDouble","double NormalizeDouble(double value, int digits)"),

        // Time / formatting
        ("TimeCurrent",    "datetime TimeCurrent()"),
        ("TimeLocal",      "datetime TimeLocal()"),
        ("Hour",           "int Hour()"),
        ("Minute",         "int Minute()"),
        ("Day",            "int Day()"),
        ("DayOfWeek",      "int DayOfWeek()"),
        ("Month",          "int Month()"),
        ("Year",           "int Year()"),
        ("TimeToStr",      "string TimeToStr(datetime value, int mode=TIME_DATE|TIME_MINUTES)"),
        ("StringConcatenate","string StringConcatenate(...)"),
        ("StringLen",      "int StringLen(string text)"),
        ("StringSubstr",   "string StringSubstr(string text, int start, int length=0)"),
        ("StringFind",     "int StringFind(string text, string match, int start=0)"),
        ("DoubleToStr",    "string DoubleToStr(double value, int digits)"),
        ("IntegerToString","string IntegerToString(long number, int str_len=0, ushort fill_symbol=32)"),
        ("StrToDouble",    "double StrToDouble(string value)"),
        ("StrToInteger",   "int StrToInteger(string value)"),

        // Misc
        ("Print",          "void Print(...)"),
        ("Comment",        "void Comment(...)"),
        ("Alert",          "void Alert(...)"),
        ("GetLastError",   "int GetLastError()"),
        ("RefreshRates",   "bool RefreshRates()"),

        // Lifecycle skeletons (for hover/signature parity)
        ("OnInit",         "int OnInit()"),
        ("OnTick",         "void OnTick()"),
        ("OnDeinit",       "void OnDeinit(const int reason)"),
        ("init",           "int init()"),
        ("start",          "int start()"),
        ("deinit",         "int deinit()"),
    };

    /// <summary>
    /// Built from BuiltinFunctionList, which must be declared earlier because static fields
    /// initialize in textual order; a repeated name would make ToDictionary throw and fail the
    /// type's initialization.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> BuiltinFunctions =
        BuiltinFunctionList.ToDictionary(x => x.Name, x => x.Signature, StringComparer.Ordinal);

    /// <summary>
    /// Names recognized as constants for hover and completion, and left out of user-symbol
    /// scanning. Names used by the snippets but absent here, such as INIT_SUCCEEDED, are not
    /// treated as constants.
    /// </summary>
    public static readonly string[] Constants =
    {
        "OP_BUY","OP_SELL","OP_BUYLIMIT","OP_SELLLIMIT","OP_BUYSTOP","OP_SELLSTOP",
        "MODE_SMA","MODE_EMA","MODE_SMMA","MODE_LWMA","MODE_MAIN","MODE_SIGNAL",
        "MODE_BASE","MODE_UPPER","MODE_LOWER","MODE_TRADES","MODE_HISTORY",
        "SELECT_BY_POS","SELECT_BY_TICKET","PRICE_CLOSE","PRICE_OPEN","PRICE_HIGH","PRICE_LOW",
        "PRICE_MEDIAN","PRICE_TYPICAL","PRICE_WEIGHTED",
        "PERIOD_M1","PERIOD_M5","PERIOD_M15","PERIOD_M30","PERIOD_H1","PERIOD_H4","PERIOD_D1","PERIOD_W1","PERIOD_MN1",
        "clrNONE","clrRed","clrGreen","clrBlue","clrYellow","clrWhite","clrBlack",
        "NULL","EMPTY","EMPTY_VALUE","WHOLE_ARRAY",
        "TIME_DATE","TIME_MINUTES","TIME_SECONDS",
    };

    /// <summary>
    /// Both sets are declared after the arrays they copy, so those arrays are already filled when
    /// these initializers run; ordinal comparison makes lookups case-sensitive, so "Int" is not a
    /// keyword.
    /// </summary>
    private static readonly HashSet<string> KeywordSet = new(Keywords, StringComparer.Ordinal);
    private static readonly HashSet<string> ConstantSet = new(Constants, StringComparer.Ordinal);

    /// <summary>
    /// Replaces every tab character in a snippet body during expansion, so inserted code is
    /// indented by three spaces per level.
    /// </summary>
    public const string IndentUnit = "   ";

    /// <summary>
    /// Optional prose added after a signature in hover and completion detail. Only a subset of the
    /// builtins has an entry, and names missing here show the bare signature.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["OrderSend"]   = "Opens a market or pending order; returns the ticket number or -1 on error.",
        ["OrderClose"]  = "Closes an open market order by ticket for the given lots at the given price.",
        ["OrderModify"] = "Changes SL/TP/price/expiration of an open or pending order.",
        ["OrderDelete"] = "Deletes a pending order by ticket.",
        ["OrderSelect"] = "Selects an order into the context so Order*() getters read its fields.",
        ["OrdersTotal"] = "Count of open market + pending orders in the trade pool.",
        ["OrderTicket"] = "Ticket number of the currently selected order.",
        ["OrderType"]   = "Operation type of the selected order (OP_BUY, OP_SELL, …).",
        ["OrderLots"]   = "Lot size of the selected order.",
        ["OrderOpenPrice"]  = "Open price of the selected order.",
        ["OrderClosePrice"] = "Close price of the selected order.",
        ["OrderStopLoss"]   = "Stop-loss price of the selected order.",
        ["OrderTakeProfit"] = "Take-profit price of the selected order.",
        ["OrderProfit"]     = "Net profit (excl. swap/commission split) of the selected order.",
        ["OrderSymbol"]     = "Symbol of the selected order.",
        ["OrderMagicNumber"] = "Magic number (EA id) of the selected order.",

        ["iMA"]        = "Moving Average indicator value on a symbol/timeframe at a bar shift.",
        ["iRSI"]       = "Relative Strength Index value at a bar shift.",
        ["iMACD"]      = "MACD (main/signal) value at a bar shift.",
        ["iStochastic"] = "Stochastic oscillator value at a bar shift.",
        ["iBands"]     = "Bollinger Bands value (upper/lower/main) at a bar shift.",
        ["iADX"]       = "Average Directional Movement Index value at a bar shift.",
        ["iATR"]       = "Average True Range value at a bar shift.",
        ["iCCI"]       = "Commodity Channel Index value at a bar shift.",
        ["iSAR"]       = "Parabolic SAR value at a bar shift.",
        ["iCustom"]    = "Calls a custom indicator and returns one of its buffers.",

        ["iClose"]     = "Close price of the bar at shift on symbol/timeframe.",
        ["iOpen"]      = "Open price of the bar at shift.",
        ["iHigh"]      = "High price of the bar at shift.",
        ["iLow"]       = "Low price of the bar at shift.",
        ["iTime"]      = "Open time of the bar at shift.",
        ["iBars"]      = "Number of bars available on the symbol/timeframe.",
        ["iHighest"]   = "Bar index of the highest value over a range (High/Close/…).",
        ["iLowest"]    = "Bar index of the lowest value over a range.",

        ["MarketInfo"] = "Miscellaneous symbol market data (spread, stops level, tick value, …).",
        ["Symbol"]     = "The current chart symbol name.",
        ["Period"]     = "The current chart timeframe in minutes.",
        ["AccountBalance"] = "Account balance (without floating P/L).",
        ["AccountEquity"]  = "Account equity (balance + floating P/L).",
        ["AccountFreeMargin"] = "Free margin available to open new positions.",
        ["NormalizeDouble"] = "Rounds a value to the given number of decimal places.",
        ["MathAbs"]    = "Absolute value.",
        ["MathMax"]    = "Larger of two values.",
        ["MathMin"]    = "Smaller of two values.",
        ["MathRound"]  = "Rounds to the nearest integer.",
        ["MathSqrt"]   = "Square root.",
        ["MathPow"]    = "base raised to exponent.",
        ["TimeCurrent"] = "Last known server time (of the latest quote).",
        ["TimeToStr"]  = "Formats a datetime as a string (date/minutes/seconds).",
        ["StringConcatenate"] = "Concatenates its arguments into one string.",
        ["StringSubstr"] = "Substring starting at start for length chars.",
        ["DoubleToStr"]  = "Formats a double with a fixed number of decimals.",
        ["Print"]      = "Writes a line to the experts log/journal.",
        ["Comment"]    = "Displays text in the top-left corner of the chart.",
        ["Alert"]      = "Shows an alert dialog with the given message.",
        ["GetLastError"] = "Returns and clears the last runtime error code.",
        ["RefreshRates"] = "Refreshes Bid/Ask/predefined series inside a long calculation.",
        ["OnInit"]     = "EA lifecycle: called once when the EA is attached/initialized.",
        ["OnTick"]     = "EA lifecycle: called on every incoming tick.",
        ["OnDeinit"]   = "EA lifecycle: called when the EA is removed; reason gives the cause.",
        ["init"]       = "Legacy lifecycle: called once on attach (use OnInit in new code).",
        ["start"]      = "Legacy lifecycle: called on every tick (use OnTick in new code).",
        ["deinit"]     = "Legacy lifecycle: called on removal (use OnDeinit in new code).",
    };

    /// <summary>
    /// Matches a letter or underscore followed by word characters; it runs over the whole source
    /// text, so words inside comments and string literals are collected too.
    /// </summary>
    private static readonly Regex IdentRx = new(@"[A-Za-z_]\w*", RegexOptions.Compiled);

    /// <summary>
    /// These are exact, case-sensitive set lookups with no trimming of the word.
    /// </summary>
    public static bool IsKeyword(string w) => KeywordSet.Contains(w);
    public static bool IsType(string w) => TypeKeywords.Contains(w);
    public static bool IsConstant(string w) => ConstantSet.Contains(w);

    /// <summary>
    /// BuildCompletionData assigns each of these kinds to one group of completion entries.
    /// </summary>
    public enum ItemKind { Function, Variable, Keyword, Type, Constant, UserSymbol, Snippet }

    /// <summary>
    /// Bodies use ${n:placeholder}, ${n} and $n tab stops plus '\t' for one indent level;
    /// ExpandSnippet strips the markers, and ${0} marks where the caret lands. A number repeated in
    /// one body, as ${1:i} in the loops, keeps only the caret offset of its first occurrence.
    /// </summary>
    public static readonly Snippet[] Snippets =
    {
        new("OnInit", "OnInit() handler", "int OnInit()\n{\n\t${0}\n\treturn(INIT_SUCCEEDED);\n}"),
        new("OnDeinit", "OnDeinit() handler", "void OnDeinit(const int reason)\n{\n\t${0}\n}"),
        new("OnTick", "OnTick() handler", "void OnTick()\n{\n\t${0}\n}"),
        new("ea", "Full EA skeleton (OnInit/OnTick/OnDeinit)", string.Join("\n",
            "extern double Lots = ${1:0.10};",
            "",
            "int OnInit()",
            "{",
            "\treturn(INIT_SUCCEEDED);",
            "}",
            "",
            "void OnTick()",
            "{",
            "\t${0}",
            "}",
            "",
            "void OnDeinit(const int reason)",
            "{",
            "}")),
        new("OrderSend", "OrderSend(...) call", "int ${1:ticket} = OrderSend(${2:Symbol()}, ${3:OP_BUY}, ${4:Lots}, ${5:Ask}, ${6:3}, ${7:0}, ${8:0}, \"${9:comment}\", ${10:0}, 0, clrNONE);"),
        new("OrderClose", "OrderClose(...) call", "bool ${1:ok} = OrderClose(${2:OrderTicket()}, ${3:OrderLots()}, ${4:Bid}, ${5:3}, clrNONE);"),
        new("OrderModify", "OrderModify(...) call", "bool ${1:ok} = OrderModify(${2:OrderTicket()}, ${3:OrderOpenPrice()}, ${4:sl}, ${5:tp}, 0, clrNONE);"),
        new("ordersloop", "Iterate open orders (reverse)", string.Join("\n",
            "for (int ${1:i} = OrdersTotal() - 1; ${1:i} >= 0; ${1:i}--)",
            "{",
            "\tif (!OrderSelect(${1:i}, SELECT_BY_POS, MODE_TRADES)) continue;",
            "\t${0}",
            "}")),
        new("for", "for loop", "for (int ${1:i} = 0; ${1:i} < ${2:n}; ${1:i}++)\n{\n\t${0}\n}"),
        new("if", "if block", "if (${1:condition})\n{\n\t${0}\n}"),
        new("ifelse", "if / else block", "if (${1:condition})\n{\n\t${2}\n}\nelse\n{\n\t${0}\n}"),
        new("iMA", "iMA(...) call", "double ${1:ma} = iMA(${2:Symbol()}, ${3:0}, ${4:14}, ${5:0}, ${6:MODE_SMA}, ${7:PRICE_CLOSE}, ${8:0});"),
        new("iRSI", "iRSI(...) call", "double ${1:rsi} = iRSI(${2:Symbol()}, ${3:0}, ${4:14}, ${5:PRICE_CLOSE}, ${6:0});"),
    };

    /// <summary>
    /// Body is a template in the form ExpandSnippet expects. For ParsedSignature, ReturnAndName is
    /// the signature up to and including its first '(' and Params are the trimmed top-level
    /// arguments.
    /// </summary>
    public sealed record Snippet(string Label, string Detail, string Body);
    public sealed record ParsedSignature(string Label, string ReturnAndName, IReadOnlyList<string> Params);

    /// <summary>Looks up the full signature string for a built-in function.</summary>
    public static string? LookupSignature(string name) =>
        BuiltinFunctions.TryGetValue(name, out var sig) && sig.Contains('(') ? sig : null;

    /// <summary>Single-token hover text for <paramref name="word"/>: a built-in signature (and
    /// description), or a keyword/constant tag.</summary>
    public static string? HoverDoc(string word)
    {
        // Builtins are checked before keywords and constants. A described function yields its
        // signature, a blank line and the description, while "Bid" yields just "double Bid"; a
        // word found in no table returns null.
        if (BuiltinFunctions.TryGetValue(word, out var sig))
            return Descriptions.TryGetValue(word, out var desc) ? sig + "\n\n" + desc : sig;
        // Keyword and constant hits return the word, a three-space gap and a short tag.
        if (KeywordSet.Contains(word)) return word + "   (MQL4 keyword)";
        if (ConstantSet.Contains(word)) return word + "   (constant)";
        return null;
    }

    /// <summary>Splits a signature into its paren body and top-level parameter strings
    /// (nested parens/brackets respected). Null when the signature has no balanced parens.</summary>
    public static ParsedSignature? ParseSignature(string sig)
    {
        // Only the first '(' is used; text without one, such as "double Point", returns null.
        var open = sig.IndexOf('(');
        if (open < 0) return null;
        // Depth counting finds the ')' that balances the first '(', so a nested pair inside the
        // body does not end it early; if the text runs out before depth returns to zero, close
        // stays -1 and null is returned.
        int depth = 0, close = -1;
        for (int i = open; i < sig.Length; i++)
        {
            if (sig[i] == '(') depth++;
            else if (sig[i] == ')') { depth--; if (depth == 0) { close = i; break; } }
        }
        if (close < 0) return null;
        // Example: "bool OrderSelect(int index, int select, int pool=MODE_TRADES)" gives the body
        // "int index, int select, int pool=MODE_TRADES".
        var body = sig.Substring(open + 1, close - open - 1).Trim();
        var parms = new List<string>();
        // An empty body, as in "int OrdersTotal()", leaves Params empty rather than holding one
        // empty string.
        if (body.Length > 0)
        {
            // Commas split parameters only at depth 0 of parentheses and brackets, and the segment
            // after the last comma is added after the loop. The example above yields three
            // parameters, and "void Print(...)" yields the single parameter "...".
            int d = 0, last = 0;
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (c == '(' || c == '[') d++;
                else if (c == ')' || c == ']') d--;
                else if (c == ',' && d == 0) { parms.Add(body.Substring(last, i - last).Trim()); last = i + 1; }
            }
            parms.Add(body.Substring(last).Trim());
        }
        // ReturnAndName keeps the '(' itself, e.g. "bool OrderSelect(", so a renderer appends only
        // the parameters and a closing ')'.
        return new ParsedSignature(sig, sig.Substring(0, open + 1), parms);
    }

    /// <summary>For the call-tip: the (function name, active parameter index) enclosing the caret.
    /// Scans back to the unmatched '(' accounting for nesting.</summary>
    public static (string Name, int Active)? FindEnclosingCall(string text, int caret)
    {
        // A caret past the end is clamped. A zero or negative caret starts the scan below index 0,
        // so the loop never runs and null is returned.
        if (caret > text.Length) caret = text.Length;
        int depth = 0, commas = 0;
        // The scan starts just before the caret and counts top-level commas until it meets an
        // unmatched '('; that count is the zero-based active parameter.
        int i = caret - 1;
        for (; i >= 0; i--)
        {
            // Inside a string, the inner do-while steps left to an unescaped '"' or to index 0,
            // and the loop's own decrement then moves past that opening quote. A '[' seen at depth
            // 0 is ignored rather than driving depth below zero.
            char c = text[i];
            // The scan walks right to left, so a closing ')' or ']' opens a nested group and its
            // matching opener closes it; commas inside nested groups are not counted.
            // A string literal is skipped whole, so commas and parens inside it are not counted.
            if (c == '"') { do i--; while (i > 0 && (text[i] != '"' || text[i - 1] == '\\')); }
            else if (c == ')' || c == ']') depth++;
            else if (c == '[') { if (depth > 0) depth--; }
            else if (c == '(') { if (depth == 0) break; depth--; }
            else if (c == ',' && depth == 0) commas++;
        }
        // Reaching the start of the text without an unmatched '(' means the caret is not inside a
        // call.
        if (i < 0) return null;
        // Whitespace between the name and '(' is skipped, then letters, digits and underscores are
        // collected backward. Example: in "iMA(Symbol(), 0, " with the caret at the end, the two
        // top-level commas give Active 2 and the name is "iMA"; the balanced "Symbol()" is stepped
        // over.
        int e = i - 1;
        while (e >= 0 && char.IsWhiteSpace(text[e])) e--;
        int end = e + 1;
        while (e >= 0 && (char.IsLetterOrDigit(text[e]) || text[e] == '_')) e--;
        var name = text.Substring(e + 1, end - (e + 1));
        // A '(' with no identifier before it, such as a grouping parenthesis, gives an empty name
        // and null; a keyword like "if" before '(' is returned as a name.
        return name.Length == 0 ? null : (name, commas);
    }

    /// <summary>Scans the editor source for identifiers, excluding keywords/constants/known
    /// builtins so the results are meaningful candidates.</summary>
    public static IEnumerable<string> ScanUserSymbols(string source)
    {
        // Results are produced lazily and deduplicated in order of first appearance, so each
        // identifier is yielded once however often it occurs.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in IdentRx.Matches(source))
        {
            var w = m.Value;
            // Simple exclusion: only non-keyword, non-constant, non-builtin identifiers.
            if (KeywordSet.Contains(w)) continue;
            if (ConstantSet.Contains(w)) continue;
            // Every name in BuiltinFunctionList, variables like Bid included, is skipped here;
            // BuildCompletionData already lists those names with their signatures.
            if (BuiltinFunctions.ContainsKey(w)) continue;
            if (seen.Add(w)) yield return w;
        }
    }

    /// <summary> Indents the snippet body and determines the placeholder cursor offset. </summary>
    public static (string Text, int CaretOffset) ExpandSnippet(string body, string lineIndent)
    {
        // Tabs become IndentUnit before lines are indented. Every line after the first gets
        // lineIndent, and the first line is left unprefixed so it starts wherever the text is
        // inserted.
        body = body.Replace("\t", IndentUnit);
        var lines = body.Split('\n');
        for (int i = 1; i < lines.Length; i++) lines[i] = lineIndent + lines[i];
        var indented = string.Join("\n", lines);

        // Markers are removed while the text around them is copied. Offsets maps each tab-stop
        // number to the output position where its placeholder text begins, keeping the first
        // occurrence when a number repeats.
        var sb = new StringBuilder();
        var offsets = new SortedDictionary<int, int>();
        int pos = 0;
        foreach (Match m in TabStopRx.Matches(indented))
        {
            sb.Append(indented, pos, m.Index - pos);
            int num;
            string ph;
            // Groups 1 and 2 come from the braced ${n} or ${n:text} form, group 3 from bare $n,
            // which has no placeholder; a digit run too large for int makes int.Parse throw.
            if (m.Groups[1].Success) { num = int.Parse(m.Groups[1].Value); ph = m.Groups[2].Success ? m.Groups[2].Value : ""; }
            else { num = int.Parse(m.Groups[3].Value); ph = ""; }
            if (!offsets.ContainsKey(num)) offsets[num] = sb.Length;
            sb.Append(ph);
            pos = m.Index + m.Length;
        }
        // Copies whatever follows the last marker, or the whole text when there are no markers.
        sb.Append(indented, pos, indented.Length - pos);

        // The caret goes to tab stop 0 if present, otherwise to the lowest-numbered stop because
        // SortedDictionary keys ascend, otherwise to the end. Example: "if
        // (${1:condition})\n{\n\t${0}\n}" with empty lineIndent becomes "if (condition)\n{\n
        // \n}"; stop 1 sits at 4 and stop 0 at 20, so the caret offset is 20, inside the braces.
        int cursor = offsets.TryGetValue(0, out var t0) ? t0
            : (offsets.Count > 0 ? offsets[offsets.Keys.First()] : sb.Length);
        return (sb.ToString(), cursor);
    }

    /// <summary>
    /// Matches ${n:text}, where text ends at the first '}', as well as ${n} and bare $n. As a
    /// static field it is already initialized when ExpandSnippet runs, even though it is declared
    /// after that method.
    /// </summary>
    private static readonly Regex TabStopRx = new(@"\$\{(\d+)(?::([^}]*))?\}|\$(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Builds the completion-window model from the current source: builtins (signature detail)
    /// + keywords + types + constants + user symbols + snippets.
    /// </summary>
    public static IList<ICompletionData> BuildCompletionData(string source, Action? onFunctionInserted)
    {
        // Entries are added group by group: builtins, keywords, constants, user symbols, snippets,
        // with the trailing numeric argument stepping down from 2.0 to 0.5 across groups. Labels
        // can repeat across groups: "OnTick" is both a builtin and a snippet, and "if" both a
        // keyword and a snippet.
        var completions = new List<ICompletionData>();
        foreach (var (name, signature) in BuiltinFunctionList)
        {
            // The same '(' test as LookupSignature chooses between Function and Variable;
            // onFunctionInserted is passed to every builtin entry, variables included.
            var isFn = signature.Contains('(');
            var detail = Descriptions.TryGetValue(name, out var desc)
                ? $"{signature}\n\n{desc}"
                : signature;
            completions.Add(new Mql4CompletionData(name,
                isFn ? ItemKind.Function : ItemKind.Variable,
                detail, null, onFunctionInserted, 2.0));
        }
        // Type names come only from Keywords, so each is added once and tagged Type through
        // TypeKeywords.
        foreach (var k in Keywords)
            completions.Add(new Mql4CompletionData(k, IsType(k) ? ItemKind.Type : ItemKind.Keyword, null, null, null, 1.5));
        foreach (var c in Constants)
            completions.Add(new Mql4CompletionData(c, ItemKind.Constant, null, null, null, 1.5));
        // The source is rescanned on every call, so the user symbols reflect exactly the text
        // passed in.
        foreach (var s in ScanUserSymbols(source))
            completions.Add(new Mql4CompletionData(s, ItemKind.UserSymbol, "user-defined", null, null, 1.0));
        // Snippet entries carry the raw body with its tab-stop markers intact and a detail
        // prefixed with an arrow.
        foreach (var sn in Snippets)
            completions.Add(new Mql4CompletionData(sn.Label, ItemKind.Snippet,
                "↳ " + sn.Detail, sn.Body, null, 0.5));
        return completions;
    }

    /// <summary>
    /// Builds the signature-help header control: "ReturnType Name(" green, each parameter
    /// in grey with the active one highlighted blue/bold, then ")".
    /// </summary>
    public static Control BuildSignatureHeader(ParsedSignature parsed, int activeParam)
    {
        // Parameters go into one wrapping TextBlock as separate Runs so each can be styled. Runs
        // without their own colour, the ", " separators and the closing ")", take this light
        // default foreground.
        var tb = new TextBlock
        {
            FontFamily = new FontFamily("Menlo,Consolas,monospace"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#E2E8F0"))
        };
        // ReturnAndName already ends with '(', so only the parameters and the closing ')' follow
        // it.
        tb.Inlines!.Add(new Run(parsed.ReturnAndName) { Foreground = new SolidColorBrush(Color.Parse("#22C55E")) });
        // Parameters are rejoined with ", " separators, matching how ParseSignature split and
        // trimmed them.
        for (int i = 0; i < parsed.Params.Count; i++)
        {
            if (i > 0) tb.Inlines!.Add(new Run(", "));
            // An activeParam outside 0 to Count-1, such as an argument index past the last
            // parameter or any index for a call with no parameters, highlights nothing, and the
            // header still renders in full.
            bool isActive = i == activeParam;
            tb.Inlines!.Add(new Run(parsed.Params[i])
            {
                FontWeight = isActive ? FontWeight.Bold : FontWeight.Normal,
                Foreground = new SolidColorBrush(Color.Parse(isActive ? "#60A5FA" : "#94A3B8"))
            });
        }
        tb.Inlines!.Add(new Run(")"));
        return tb;
    }
}
