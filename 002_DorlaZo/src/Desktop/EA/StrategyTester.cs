/*
 * Backtests an EA by fetching recent bars from the API and feeding them in order to its bar
 * callback, with a simulated context in place of the live one. The simulated context holds at most
 * one position, fills orders at the current bar's close and keeps running realized and unrealized
 * profit. The result's end balance adds both of these to the starting balance.
 */
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.Desktop.EA;

/// <summary>
/// Replays historical bars against the EA's bar callback to compute
/// hypothetical trade outcomes. Useful for "what if I run this EA" preview.
/// </summary>
public class StrategyTester
{
    private readonly ApiService _api;
    public StrategyTester(ApiService api) => _api = api;

    /// <summary>
    /// Trades counts the entries in Log, where each open and each close adds one.
    /// </summary>
    public record BacktestResult(int Trades, double StartBalance, double EndBalance, List<string> Log);

    public async Task<BacktestResult> RunAsync(IExpertAdvisor ea, int barCount = 500, double startingBalance = 10_000)
    {
        var bars = await _api.GetBarsAsync(ea.Symbol, ea.Timeframe, barCount);
        // With no bars the EA is never initialized, and the starting balance comes back unchanged.
        if (bars == null || bars.Length == 0) return new(0, startingBalance, startingBalance, []);

        // The first bar's close primes LastPrice, so an order placed during init fills at a real
        // price.
        var ctx = new VirtualContext(bars[0].Close);
        await ea.OnInitAsync(ctx);
        foreach (var bar in bars)
        {
            // The price is set before the callback, so orders placed in OnBarAsync fill at this
            // bar's close.
            ctx.UpdatePrice(bar.Close);
            await ea.OnBarAsync(bar, ctx);
        }
        await ea.OnDeinitAsync(ctx);

        // A position still open after the last bar counts at the final close.
        double pnl = ctx.RealizedPnL + ctx.UnrealizedPnL;
        return new(ctx.Trades.Count, startingBalance, startingBalance + pnl, ctx.Trades);
    }

    /// <summary>ITradingContext that records intended trades without sending them anywhere.</summary>
    private class VirtualContext : ITradingContext
    {
        public List<string> Trades { get; } = [];
        public double LastPrice { get; private set; }
        public double RealizedPnL { get; private set; }
        public double UnrealizedPnL { get; private set; }
        private (string Type, double Entry, double Lots)? _open;
        public VirtualContext(double initialPrice) => LastPrice = initialPrice;
        public void UpdatePrice(double p)
        {
            LastPrice = p;
            // Profit is the price move times lots times 100,000. For example, a Buy of 0.01 at
            // 1.1000 with price 1.1050 gives 0.005 × 0.01 × 100,000 = 5.00.
            UnrealizedPnL = _open is null ? 0
                : (_open.Value.Type == "Buy"
                    ? (p - _open.Value.Entry) : (_open.Value.Entry - p)) * _open.Value.Lots * 100_000;
        }
        public Quote? GetQuote(string symbol) => null;
        public Task<int> PlaceOrderAsync(string symbol, string type, double lots,
            double price = 0, double stopLoss = 0, double takeProfit = 0, string comment = "")
        {
            // An order placed while a position is open first closes that position at LastPrice, so
            // a new order replaces or reverses it.
            if (_open != null)
            {
                double pnl = (_open.Value.Type == "Buy"
                    ? LastPrice - _open.Value.Entry
                    : _open.Value.Entry - LastPrice) * _open.Value.Lots * 100_000;
                RealizedPnL += pnl;
                Trades.Add($"close {_open.Value.Type} @ {LastPrice:F5} pnl {pnl:F2}");
                _open = null;
                UnrealizedPnL = 0;
            }
            _open = (type, LastPrice, lots);
            Trades.Add($"open {type} {lots} @ {LastPrice:F5} ({comment})");
            // The returned ticket is the log count after this open; the price argument is ignored.
            return Task.FromResult(Trades.Count);
        }
        public Task CloseOrderAsync(int ticket, double price = 0, double? lots = null)
        {
            if (_open != null)
            {
                // With no lot count the whole position closes, and a count above the open size is
                // capped. For example, 0.01 of an open 0.03 leaves 0.02 at the same entry. The
                // ticket argument only labels the log line.
                double closed = Math.Min(lots ?? _open.Value.Lots, _open.Value.Lots);
                double pnl = (_open.Value.Type == "Buy"
                    ? LastPrice - _open.Value.Entry
                    : _open.Value.Entry - LastPrice) * closed * 100_000;
                RealizedPnL += pnl;
                Trades.Add($"close #{ticket} @ {LastPrice:F5} pnl {pnl:F2}");
                _open = closed < _open.Value.Lots ? (_open.Value.Type, _open.Value.Entry, _open.Value.Lots - closed) : null;
                // Recomputes unrealized profit for the remainder, or sets it to zero when nothing
                // is left open.
                UpdatePrice(LastPrice);
            }
            return Task.CompletedTask;
        }
        public Task ModifyOrderAsync(int ticket, double sl, double tp, int trailing = 0) => Task.CompletedTask;
    }
}
