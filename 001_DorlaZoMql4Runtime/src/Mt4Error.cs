using System;
using System.Collections.Generic;

namespace DorlaZo.Mql4Runtime;

/// <summary>
/// Maps the engine's trade exceptions onto the MT4 GetLastError() codes an EA can act on
/// (e.g. retry ERR_REQUOTE with a fresh quote), based on the exception type and message.
/// </summary>
public static class Mt4Error
{
    public const int ERR_NO_ERROR = 0;
    public const int ERR_COMMON_ERROR = 2;
    public const int ERR_INVALID_TRADE_PARAMETERS = 3;
    public const int ERR_INVALID_STOPS = 130;
    public const int ERR_INVALID_TRADE_VOLUME = 131;
    public const int ERR_MARKET_CLOSED = 132;
    public const int ERR_TRADE_NOT_ALLOWED = 133;
    public const int ERR_NOT_ENOUGH_MONEY = 134;
    public const int ERR_OFF_QUOTES = 136;
    public const int ERR_REQUOTE = 138;
    public const int ERR_TRADE_CONTEXT_BUSY = 146;

    public static int FromTradeException(Exception ex)
    {
        // A null exception yields an empty message, which matches no text and falls through to
        // ERR_COMMON_ERROR.
        string m = ex?.Message ?? "";
        // Plain substring tests, so "slot" also matches "lot"; order decides which code wins.
        bool Has(string s) => m.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
        // Checked first: a message mentioning both margin and volume maps to ERR_NOT_ENOUGH_MONEY,
        // not 131.
        if (Has("margin") || Has("not enough money")) return ERR_NOT_ENOUGH_MONEY;
        if (Has("lot") || Has("volume")) return ERR_INVALID_TRADE_VOLUME;
        // "stop" also matches "stopped" or "stop out"; anything worded that way becomes
        // ERR_INVALID_STOPS.
        if (Has("stop") || Has("invalid sl") || Has("invalid tp")) return ERR_INVALID_STOPS;
        if (Has("market is closed")) return ERR_MARKET_CLOSED;
        if (Has("not allowed") || Has("halted") || Has("disabled") || Has("read-only") || Has("read only")) return ERR_TRADE_NOT_ALLOWED;
        if (Has("moved too far") || Has("requote")) return ERR_REQUOTE;
        // "rejected" is tested after requote and not-allowed wording, so those win when both
        // appear.
        if (Has("no quote") || Has("off quotes") || Has("rejected")) return ERR_OFF_QUOTES;
        // The type test applies only after every message test has failed.
        if (ex is KeyNotFoundException || Has("not found")) return ERR_INVALID_TRADE_PARAMETERS;
        return ERR_COMMON_ERROR;
    }
}

/// <summary>
/// Trade context is exclusive *per account*, not per EA: one lock per account number.
/// TryEnter doesn't wait, so a caller can tell at once that the context is busy.
/// </summary>
internal static class TradeContextLock
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, System.Threading.SemaphoreSlim> Locks = new();

    private static System.Threading.SemaphoreSlim For(long account) =>
        Locks.GetOrAdd(account, _ => new System.Threading.SemaphoreSlim(1, 1));

    /// <summary>
    /// Wait(0) returns at once: true takes the account's single slot, false means it is already
    /// held.
    /// </summary>
    public static bool TryEnter(long account) => For(account).Wait(0);
    /// <summary>
    /// Release must pair with a successful TryEnter; an extra Release throws SemaphoreFullException
    /// because the maximum count is 1.
    /// </summary>
    public static void Exit(long account) => For(account).Release();
    /// <summary>
    /// Reading the count is only a snapshot; the lock can change straight after.
    /// </summary>
    public static bool IsBusy(long account) => For(account).CurrentCount == 0;
}
