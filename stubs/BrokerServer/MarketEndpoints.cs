// Part of the stand-in for the broker's backend: symbols and bar history.
namespace BrokerServer;

public static class MarketEndpoints
{
    public static void MapMarketEndpoints(this WebApplication app)
    {
        app.MapGet("/api/market/symbols", (Broker broker) => broker.SymbolInfos());
        app.MapGet("/api/market/history/{symbol}/{tf}", (string symbol, string tf, int? limit, Broker broker) =>
            broker.Bars(symbol, tf, limit ?? 500));
    }
}
