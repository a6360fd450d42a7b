/*
 * Holds the state a script run reads and writes: symbol and prices, a bar series addressed by
 * shift, eight plot buffers, account figures, open orders with one selected order, and a
 * last-error code. Trade calls go through delegates set by the host, each wrapped in TryEnter and
 * Exit on TradeContextLock keyed by AccountLogin. A missing delegate, a busy lock or a thrown
 * exception turns into -1 or false, and the last two also set an error code.
 */
namespace DorlaZo.Mql4Runtime;

/// <summary>
/// VmContext: the bridge between the script VM and the broker.
/// </summary>
public class VmContext
{
    /// <summary>
    /// Sizes Plots and PlotSet; SetPlot ignores indexes outside 0 to 7.
    /// </summary>
    public const int MaxPlots = 8;

    public string Symbol { get; set; } = "EURUSD";
    public string Timeframe { get; set; } = "H1";
    public int Digits { get; set; } = 5;
    public double Bid { get; set; }
    public double Ask { get; set; }

    // Series: Bars[0..N-1], last index is most recent (shift semantics): index 0 = earliest.
    // iClose(Symbol, "", 0) = Bars[^1].Close, i.e. GetBar(0).
    public IReadOnlyList<EaBar> Bars { get; set; } = Array.Empty<EaBar>();
    public int BarCount => Bars.Count;

    /// <summary>
    /// Maps an MQL-style shift from the end of the list: with 100 bars, shift 0 reads Bars[99] and
    /// shift 99 reads Bars[0]; an empty series or out-of-range shift returns default(EaBar) instead
    /// of throwing.
    /// </summary>
    public EaBar GetBar(int shift)
    {
        if (Bars.Count == 0 || shift < 0 || shift >= Bars.Count) return default;
        return Bars[Bars.Count - 1 - shift];
    }

    // Indicator plots (for custom indicators)
    public readonly double[] Plots = new double[MaxPlots];
    /// <summary>
    /// Marks plots written since the last ResetPlots, so a NaN passed to SetPlot can be told from
    /// an untouched plot.
    /// </summary>
    public readonly bool[] PlotSet = new bool[MaxPlots];

    public void SetPlot(int index, double value)
    {
        if (index < 0 || index >= MaxPlots) return;
        Plots[index] = value;
        PlotSet[index] = true;
    }

    /// <summary>
    /// Puts every plot back to NaN and unset; before the first call the plots hold 0.0.
    /// </summary>
    public void ResetPlots()
    {
        for (int i = 0; i < MaxPlots; i++) { Plots[i] = double.NaN; PlotSet[i] = false; }
    }

    // Account info
    public double AccountBalance { get; set; }
    public double AccountEquity { get; set; }
    public double AccountMargin { get; set; }
    public double AccountFreeMargin { get; set; }
    public int AccountLeverage { get; set; } = 100;
    public int AccountLogin { get; set; }

    // Orders
    public IReadOnlyList<EaOrder> OpenOrders { get; set; } = Array.Empty<EaOrder>();
    public int OpenOrdersCount => OpenOrders.Count;

    // Selected order (for OrderSelect)
    public EaOrder? Sel { get; private set; }
    /// <summary>
    /// Maps the selected order's Type text to op codes 0 to 5; no selection or any other text gives
    /// -1.
    /// </summary>
    public int SelOrderType => Sel?.Type switch
    {
        "Buy" => 0, "Sell" => 1, "BuyLimit" => 2, "SellLimit" => 3,
        "BuyStop" => 4, "SellStop" => 5, _ => -1
    };

    /// <summary>
    /// select 1 looks up by ticket, and any other value indexes OpenOrders by position. Either way
    /// a miss sets Sel to null and returns false, so Sel never keeps the previous order after a
    /// failed select.
    /// </summary>
    public bool OrderSelect(int index, int select)
    {
        if (select == 1) // SELECT_BY_TICKET
        {
            var ord = OpenOrders.FirstOrDefault(o => o.Ticket == index);
            Sel = ord;
            return ord != null;
        }
        // SELECT_BY_POS
        if (index < 0 || index >= OpenOrders.Count) { Sel = null; return false; }
        Sel = OpenOrders[index];
        return true;
    }

    // Last error (MQL4 GetLastError())
    private int _lastError;
    public int LastError => _lastError;
    public void SetLastError(int code) => _lastError = code;

    // GetLastError() then reset to 0 (MQL4: second call returns 0).
    public int GetLastErrorAndReset()
    {
        var v = _lastError;
        _lastError = 0;
        return v;
    }

    // Trade context busy (MQL4 IsTradeContextBusy()).
    public bool IsTradeContextBusy() => TradeContextLock.IsBusy(AccountLogin);

    // Async trade methods — called by VM builtins via the bridge functions.
    public Func<string, int, double, double, double, double, string, Task<int>>? PlaceOrderImpl;
    public Func<int, double, double, Task<bool>>? CloseOrderImpl;
    public Func<int, double, double, double, Task<bool>>? ModifyOrderImpl;
    public Action<string, string>? LogSink;

    /// <summary>
    /// OrderSend per MQL4: returns ticket (>0) or -1 on error.
    /// Caller ALWAYS does await — regardless of whether impl is null.
    /// </summary>
    public async Task<object> OrderSendAsync(string sym, int op, double lots, double price, double sl, double tp, string comment)
    {
        if (PlaceOrderImpl is null) return -1; // silent default — no impl wired
        // A held lock for this login fails at once with ERR_TRADE_CONTEXT_BUSY instead of waiting.
        if (!TradeContextLock.TryEnter(AccountLogin))
        {
            SetLastError(Mt4Error.ERR_TRADE_CONTEXT_BUSY);
            return -1;
        }
        // Exit runs in finally only after a successful TryEnter, so a throwing delegate still
        // releases the lock; its exception becomes an Mt4Error code and -1, and the ticket is
        // boxed into object.
        try { return await PlaceOrderImpl(sym, op, lots, price, sl, tp, comment); }
        catch (Exception ex) { SetLastError(Mt4Error.FromTradeException(ex)); return -1; }
        finally { TradeContextLock.Exit(AccountLogin); }
    }

    /// <summary>
    /// Same lock and error flow as OrderSendAsync, with false as the failure value and the
    /// delegate's bool passed through boxed.
    /// </summary>
    public async Task<object> OrderCloseAsync(int ticket, double lots, double price)
    {
        if (CloseOrderImpl is null) return false;
        if (!TradeContextLock.TryEnter(AccountLogin))
        {
            SetLastError(Mt4Error.ERR_TRADE_CONTEXT_BUSY);
            return false;
        }
        try { return await CloseOrderImpl(ticket, lots, price); }
        catch (Exception ex) { SetLastError(Mt4Error.FromTradeException(ex)); return false; }
        finally { TradeContextLock.Exit(AccountLogin); }
    }

    /// <summary>
    /// Mirrors OrderCloseAsync's lock and error handling.
    /// </summary>
    public async Task<object> OrderModifyAsync(int ticket, double price, double sl, double tp)
    {
        if (ModifyOrderImpl is null) return false;
        if (!TradeContextLock.TryEnter(AccountLogin))
        {
            SetLastError(Mt4Error.ERR_TRADE_CONTEXT_BUSY);
            return false;
        }
        try { return await ModifyOrderImpl(ticket, price, sl, tp); }
        catch (Exception ex) { SetLastError(Mt4Error.FromTradeException(ex)); return false; }
        finally { TradeContextLock.Exit(AccountLogin); }
    }

    /// <summary>
    /// Messages are dropped when no LogSink is set.
    /// </summary>
    public void Log(string level, string msg) => LogSink?.Invoke(level, msg);
}
