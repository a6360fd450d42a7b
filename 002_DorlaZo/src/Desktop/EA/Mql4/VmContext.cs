/*
 * Holds the state a script interpreter reads and acts on: symbol quotes, bar history, account
 * figures and open orders, all assigned by the host through public properties. The host also fills
 * delegate fields that carry out trades and logging. Each trade method forwards to its delegate
 * and boxes the typed result into a Task of object. If the delegate is unset, it returns a fixed
 * failure value instead. OrderSelect stores one chosen order, which SelOrderType reads;
 * reassigning OpenOrders leaves that stored order in place.
 */
using DorlaZo.Desktop.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorlaZo.Desktop.EA.Mql4
{
    /// <summary>
    /// Runtime context shared across all interpreter invocations of one EA.
    /// Wraps market snapshot + trade actions.
    /// </summary>
    public class VmContext
    {
        // ── Symbol info (populated by host) ──
        public string Symbol { get; set; } = "EURUSD";
        public string Timeframe { get; set; } = "H1";
        public int Digits { get; set; } = 5;
        public double Bid { get; set; }
        public double Ask { get; set; }
        public IReadOnlyList<Bar> Bars { get; set; } = Array.Empty<Bar>();
        public int BarCount => Bars.Count;

        /// <summary>
        /// Shift counts back from the newest bar, the last list element. With 10 bars, shift 0
        /// gives index 9, shift 9 gives index 0, and shift 10 or a negative shift gives null.
        /// </summary>
        public Bar GetBar(int shift)
        {
            if (Bars.Count == 0 || shift < 0 || shift >= Bars.Count) return null;
            return Bars[Bars.Count - 1 - shift];
        }

        // ── Account info ──
        public double AccountBalance { get; set; }
        public double AccountEquity { get; set; }
        public double AccountMargin { get; set; }
        public double AccountFreeMargin { get; set; }
        public int AccountLogin { get; set; }
        public int AccountLeverage { get; set; } = 100;

        // ── Order state ──
        public IReadOnlyList<Order> OpenOrders { get; set; } = Array.Empty<Order>();
        public int OpenOrdersCount => OpenOrders.Count;

        // Current "selected" order (for OrderSelect semantics: index + select mode)
        public Order Sel { get; private set; }

        /// <summary>
        /// Maps the selected order's type text to codes 0 through 5. Any other text, or no
        /// selection, yields -1.
        /// </summary>
        public int SelOrderType => Sel == null ? -1
            : Sel.Type switch { "Buy" => 0, "Sell" => 1, "Buy_Limit" => 2, "Sell_Limit" => 3, "Buy_Stop" => 4, "Sell_Stop" => 5, _ => -1 };

        /// OrderSelect(index, SELECT_BY_POS, MODE_TRADES)
        public bool OrderSelect(int index, int select)
        {
            // An out-of-range index clears any earlier selection, so SelOrderType becomes -1.
            if (index < 0 || index >= OpenOrders.Count) { Sel = null; return false; }
            Sel = OpenOrders[index];
            return true;
        }

        // ── Trade actions (host-supplied delegates) ──
        public Func<string, int, double, double, double, double, string, Task<int>> PlaceOrderImpl;
        public Func<int, double, Task<bool>> CloseOrderImpl;
        public Func<int, double, double, double, Task<bool>> ModifyOrderImpl;

        public Task<object> OrderSendAsync(string sym, int op, double lots, double price, double sl, double tp, string comment)
        {
            // An unset delegate yields a boxed -1. The close and modify paths yield a boxed false.
            if (PlaceOrderImpl == null) return Task.FromResult<object>(-1);
            // Reading t.Result rethrows a faulted delegate task's exception wrapped in an
            // AggregateException, so the returned task faults too.
            return PlaceOrderImpl(sym, op, lots, price, sl, tp, comment).ContinueWith(t => (object)t.Result);
        }
        public Task<object> OrderCloseAsync(int ticket, double price)
        {
            if (CloseOrderImpl == null) return Task.FromResult<object>(false);
            return CloseOrderImpl(ticket, price).ContinueWith(t => (object)t.Result);
        }
        public Task<object> OrderModifyAsync(int ticket, double price, double sl, double tp)
        {
            if (ModifyOrderImpl == null) return Task.FromResult<object>(false);
            return ModifyOrderImpl(ticket, price, sl, tp).ContinueWith(t => (object)t.Result);
        }

        // Log sink for Print()
        public Action<string, string> LogSink;
        /// <summary>
        /// With no sink assigned, messages are silently dropped.
        /// </summary>
        public void Log(string level, string msg) => LogSink?.Invoke(level, msg);
    }
}
