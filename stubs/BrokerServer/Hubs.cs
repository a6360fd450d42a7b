// Part of the stand-in for the broker's backend: the quotes and trading hubs and the tick loop that feeds them.
using DorlaZo.Desktop.Models;
using Microsoft.AspNetCore.SignalR;

namespace BrokerServer;

/// <summary>Ticks of the symbols a connection subscribed to: a Snapshot on Subscribe, then Quote on every tick.</summary>
public class QuotesHub(Broker broker) : Hub
{
    public async Task Subscribe(string[] symbols)
    {
        var known = symbols.Where(broker.Symbols.ContainsKey).ToList();
        foreach (var s in known) await Groups.AddToGroupAsync(Context.ConnectionId, s);
        await Clients.Caller.SendAsync("Snapshot", known.Select(broker.Quote).ToList());
    }

    public async Task Unsubscribe(string[] symbols)
    {
        foreach (var s in symbols) await Groups.RemoveFromGroupAsync(Context.ConnectionId, s);
    }
}

public record CloseOrderRequest(double Price, int Slippage, double? LotsToClose);
public record ModifyOrderRequest(double Price, double StopLoss, double TakeProfit, int TrailingStop);

/// <summary>
/// The signed-in account's orders. Changes go out to all its connections as OrderUpdate and
/// AccountUpdate (see BrokerEvents); a refusal goes to the caller as TradeError.
/// </summary>
public class TradingHub(Broker broker) : Hub
{
    private long Login => Context.User!.Login();

    public override async Task OnConnectedAsync()
    {
        await Clients.Caller.SendAsync("AccountSnapshot", broker.Account(Login));
        await Clients.Caller.SendAsync("OrdersSnapshot", broker.OpenOrders(Login));
    }

    public Task<Order?> PlaceOrder(PlaceOrderRequest req) => Trade(() => broker.Place(Login, req));
    public Task<Order?> CloseOrder(int ticket, CloseOrderRequest req) => Trade(() => broker.Close(Login, ticket, req.LotsToClose));
    public Task<Order?> DeletePendingOrder(int ticket) => Trade(() => broker.Delete(Login, ticket));
    public Task<Order?> ModifyOrder(int ticket, ModifyOrderRequest req) =>
        Trade(() => broker.Modify(Login, ticket, req.Price, req.StopLoss, req.TakeProfit, req.TrailingStop));

    private async Task<Order?> Trade(Func<Order> act)
    {
        try { return act(); }
        catch (TradeException e)
        {
            await Clients.Caller.SendAsync("TradeError", e.Message);
            return null;
        }
    }
}

/// <summary>Ticks the broker four times a second and relays its events to the hubs' clients.</summary>
public class BrokerEvents(Broker broker, IHubContext<QuotesHub> quotes, IHubContext<TradingHub> trading) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        broker.Ticked += q => quotes.Clients.Group(q.Symbol).SendAsync("Quote", q);
        broker.OrderChanged += (login, action, order) => trading.Clients.User(login.ToString()).SendAsync("OrderUpdate", new { action, order });
        broker.AccountChanged += a => trading.Clients.User(a.Login.ToString()).SendAsync("AccountUpdate", a);
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        while (await timer.WaitForNextTickAsync(stoppingToken)) broker.Tick();
    }
}
