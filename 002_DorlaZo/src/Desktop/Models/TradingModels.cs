namespace DorlaZo.Desktop.Models;

/// <summary>One tick from the quotes hub. Spread is in points, as the watchlist shows it.</summary>
public class Quote
{
    public string Symbol { get; set; } = "";
    public double Bid { get; set; }
    public double Ask { get; set; }
    public int Digits { get; set; }
    public double Spread { get; set; }
}

/// <summary>One OHLC bar; history comes oldest first.</summary>
public class Bar
{
    public DateTime Time { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public long Volume { get; set; }
}

/// <summary>
/// An open, pending or closed order. Type is one of Buy, Sell, BuyLimit, SellLimit, BuyStop, SellStop.
/// </summary>
public class Order
{
    public int Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public string Type { get; set; } = "";
    public double Lots { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public int TrailingStop { get; set; }
    public double Profit { get; set; }
    public string Comment { get; set; } = "";
    public DateTime OpenTime { get; set; }
}

public class Account
{
    public long Login { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public double Margin { get; set; }
    public double FreeMargin { get; set; }
    public int Leverage { get; set; }
    public string Currency { get; set; } = "";
}

public class SymbolInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int Digits { get; set; }
}

public class LoginResponse
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
}

/// <summary>
/// Price 0 means market. TimeInForce, Expiry (good-till-date) and GuaranteedStop come from the
/// order window's advanced options.
/// </summary>
public class PlaceOrderRequest
{
    public string Symbol { get; set; } = "";
    public string Type { get; set; } = "";
    public double Lots { get; set; }
    public double Price { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public string Comment { get; set; } = "";
    public string TimeInForce { get; set; } = "";
    public DateTime? Expiry { get; set; }
    public bool GuaranteedStop { get; set; }
}

public class PlaceBracketRequest
{
    public PlaceOrderRequest Entry { get; set; } = new();
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
}
