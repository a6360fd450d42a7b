/*
 * Plain data record for one order: ticket, lots, prices, profit and stop levels, with type, symbol
 * and comment strings that start empty.
 */
namespace DorlaZo.Mql4Runtime;

public class EaOrder
{
    public int Ticket { get; set; }
    public double Lots { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
    public double Profit { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public string Type { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Comment { get; set; } = "";
}
