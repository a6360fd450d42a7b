// Part of the stand-in for the broker's backend: accounts, orders and trade history.
using System.Globalization;
using System.Security.Claims;
using DorlaZo.Desktop.Models;

namespace BrokerServer;

public static class TradingEndpoints
{
    public static void MapTradingEndpoints(this WebApplication app)
    {
        app.MapGet("/api/accounts/{login:long}", (long login, Broker broker) => broker.Account(login));
        app.MapGet("/api/orders/open", (long login, Broker broker) => broker.OpenOrders(login));
        app.MapGet("/api/orders/history", (long login, string? from, string? to, Broker broker) =>
            broker.History(login, Time(from) ?? DateTime.MinValue, Time(to) ?? DateTime.MaxValue));
        app.MapPost("/api/orders", (PlaceOrderRequest req, ClaimsPrincipal user, Broker broker) => broker.Place(user.Login(), req));
        app.MapPost("/api/orders/bracket", (PlaceBracketRequest req, ClaimsPrincipal user, Broker broker) =>
        {
            (req.Entry.StopLoss, req.Entry.TakeProfit) = (req.StopLoss, req.TakeProfit);
            return broker.Place(user.Login(), req.Entry);
        });
    }

    /// <summary>ApiService sends "O"-format times unescaped, so an offset's '+' arrives as a space.</summary>
    private static DateTime? Time(string? s) => s is null ? null
        : DateTime.Parse(s.Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
}
