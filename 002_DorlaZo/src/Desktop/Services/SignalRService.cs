/*
 * Wraps two SignalR hub connections at the ApiService base URL, turning server pushes into C#
 * events and exposing the client-to-server trading and subscription calls. ConnectAsync must run
 * first: it builds both hubs with the current access token, registers handlers that raise the
 * events, then starts the quote hub before the trading hub. DisconnectAsync stops whichever hubs
 * were built.
 */
using System.Text.Json;
using DorlaZo.Desktop.Models;
using Microsoft.AspNetCore.SignalR.Client;

namespace DorlaZo.Desktop.Services;

/// <summary>
/// Manages two SignalR hub connections:
///   /hubs/quotes   — real-time tick data
///   /hubs/trading  — account info + order management
/// </summary>
public class SignalRService
{
    private HubConnection? _quoteHub;
    private HubConnection? _tradingHub;
    private readonly ApiService _api;
    /// <summary>
    /// Read through ApiService on each use, so a changed URL only takes effect on the next
    /// ConnectAsync.
    /// </summary>
    private string BaseUrl => _api.BaseUrl;

    // ── Events ──────────────────────────────────────────────────

    public event Action<Quote>?         QuoteReceived;
    public event Action<Account>?       AccountUpdated;
    public event Action<Order>?         OrderUpdated;
    public event Action<Order>?         OrderClosed;
    public event Action<Order>?         OrderDeleted;
    public event Action<List<Order>>?   OrdersSnapshot;
    public event Action<Account>?       AccountSnapshot;
    public event Action<string>?        TradeError;

    public SignalRService(ApiService api) => _api = api;

    // ── Connect ─────────────────────────────────────────────────

    public async Task ConnectAsync()
    {
        // The token is read once here; the providers below keep returning this same string on
        // automatic reconnects, so a newer token in ApiService is only used after ConnectAsync
        // runs again.
        var token = _api.AccessToken ?? "";

        // Quote hub
        _quoteHub = new HubConnectionBuilder()
            .WithUrl($"{BaseUrl}/hubs/quotes", opts =>
                opts.AccessTokenProvider = () => Task.FromResult(token))
            .WithAutomaticReconnect()
            .Build();

        _quoteHub.On<Quote>("Quote", q => QuoteReceived?.Invoke(q));

        // Each quote in a snapshot is raised as a separate QuoteReceived, so subscribers handle it
        // like live ticks; an empty list raises nothing.
        _quoteHub.On<List<Quote>>("Snapshot", qs =>
        {
            foreach (var q in qs) QuoteReceived?.Invoke(q);
        });

        // Trading hub — JWT auth
        _tradingHub = new HubConnectionBuilder()
            .WithUrl($"{BaseUrl}/hubs/trading", opts =>
                opts.AccessTokenProvider = () => Task.FromResult(token))
            .WithAutomaticReconnect()
            .Build();

        _tradingHub.On<Account>("AccountSnapshot",
            a => AccountSnapshot?.Invoke(a));

        _tradingHub.On<Account>("AccountUpdate",
            a => AccountUpdated?.Invoke(a));

        _tradingHub.On<List<Order>>("OrdersSnapshot",
            os => OrdersSnapshot?.Invoke(os));

        // The payload carries an action string plus a nested order, e.g.
        // {"action":"closed","order":{...}} raises OrderClosed. GetProperty throws if either
        // property is missing.
        _tradingHub.On<JsonElement>("OrderUpdate", e =>
        {
            var action = e.GetProperty("action").GetString() ?? "";
            // Case-insensitive matching lets camelCase JSON names bind to the Order properties.
            var opts   = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var order  = JsonSerializer.Deserialize<Order>(
                e.GetProperty("order").GetRawText(), opts);
            // A JSON null order is dropped without raising any event.
            if (order is null) return;

            // Three actions share OrderUpdated; any action not listed here is ignored.
            if (action is "opened" or "modified" or "updated") OrderUpdated?.Invoke(order);
            else if (action == "closed")  OrderClosed?.Invoke(order);
            else if (action == "deleted") OrderDeleted?.Invoke(order);
        });

        _tradingHub.On<string>("TradeError",
            msg => TradeError?.Invoke(msg));

        // Sequential starts: if the quote hub fails to start, the trading hub is built but never
        // started.
        await _quoteHub.StartAsync();
        await _tradingHub.StartAsync();
    }

    /// <summary>
    /// The single symbol is wrapped in an array so the server's Subscribe always receives the same
    /// shape as SubscribeSymbolsAsync sends.
    /// </summary>
    public async Task SubscribeSymbolAsync(string symbol)
    {
        if (_quoteHub?.State == HubConnectionState.Connected)
            await _quoteHub.InvokeAsync("Subscribe", new[] { symbol });
    }

    public async Task SubscribeSymbolsAsync(string[] symbols)
    {
        if (_quoteHub?.State == HubConnectionState.Connected)
            await _quoteHub.InvokeAsync("Subscribe", symbols);
    }

    public async Task UnsubscribeSymbolAsync(string symbol)
    {
        if (_quoteHub?.State == HubConnectionState.Connected)
            await _quoteHub.InvokeAsync("Unsubscribe", new[] { symbol });
    }

    public async Task PlaceOrderAsync(PlaceOrderRequest req)
    {
        if (_tradingHub?.State == HubConnectionState.Connected)
            await _tradingHub.InvokeAsync("PlaceOrder", req);
    }

    /// <summary>Partial or full close. Pass lotsToClose for partial.</summary>
    public async Task<Order?> CloseOrderAsync(int ticket, double price, int slippage = 5, double? lotsToClose = null)
    {
        // Close, delete and modify throw when disconnected, unlike subscribe and place, which
        // return without effect.
        if (_tradingHub?.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Not connected to trading hub");
        // Price, slippage and lot count travel as one anonymous object after the ticket.
        return await _tradingHub.InvokeAsync<Order?>("CloseOrder", ticket, new { price, slippage, lotsToClose });
    }

    public async Task<Order?> DeletePendingOrderAsync(int ticket)
    {
        if (_tradingHub?.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Not connected to trading hub");
        return await _tradingHub.InvokeAsync<Order?>("DeletePendingOrder", ticket);
    }

    /// <summary>
    /// Price and trailingStop default to 0 when the caller only changes stop loss and take profit.
    /// </summary>
    public async Task<Order?> ModifyOrderAsync(int ticket, double stopLoss, double takeProfit,
        double price = 0, int trailingStop = 0)
    {
        if (_tradingHub?.State != HubConnectionState.Connected)
            throw new InvalidOperationException("Not connected to trading hub");
        return await _tradingHub.InvokeAsync<Order?>("ModifyOrder", ticket,
            new { price, stopLoss, takeProfit, trailingStop });
    }

    /// <summary>
    /// Stops the hubs one after the other; if stopping the quote hub throws, the trading hub stays
    /// running.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_quoteHub is not null)   await _quoteHub.StopAsync();
        if (_tradingHub is not null) await _tradingHub.StopAsync();
    }
}
