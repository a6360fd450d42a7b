using System.Threading.Tasks;
using DorlaZo.Desktop.Models;

namespace DorlaZo.Desktop.EA;

/// <summary>
/// Trading context provided to EA for order management and market data access
/// </summary>
public interface ITradingContext
{
    Quote GetQuote(string symbol);
    /// <summary>
    /// Optional defaults are compiled into callers, so changing them has no effect until those
    /// callers are rebuilt.
    /// </summary>
    Task<int> PlaceOrderAsync(string symbol, string type, double lots, double price = 0, double stopLoss = 0, double takeProfit = 0, string comment = "");
    /// <summary>lots closes part of the order; null closes all of it.</summary>
    Task CloseOrderAsync(int ticket, double price = 0, double? lots = null);
    Task ModifyOrderAsync(int ticket, double stopLoss, double takeProfit, int trailingStop = 0);
    /// <summary>The account and its open orders as last reported; a context that does not follow them has none.</summary>
    Account? Account => null;
    IReadOnlyList<Order> OpenOrders => [];
}
