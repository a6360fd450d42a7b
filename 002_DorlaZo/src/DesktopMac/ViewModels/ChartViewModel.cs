using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels.Controlls;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// One chart: the bars of a pair tab's symbol for the tab's timeframe, the last candle kept
/// current by live quotes. ChartView draws it whenever BarsChanged fires.
/// </summary>
public partial class ChartViewModel : ObservableObject
{
    private readonly ApiService _api;
    private PairTab? _selectedPair;

    public ChartViewModel(ApiService api) => _api = api;

    public OrderType SelectedOrderType { get; } = new();
    public List<Bar> Bars { get; private set; } = new();
    public string Symbol => _selectedPair?.Symbol ?? "";
    public string Timeframe => _selectedPair?.Timeframe ?? "H1";
    public event Action? BarsChanged;

    /// <summary>
    /// A list that no longer holds the pair writes null back through the disabled combo box;
    /// the chart keeps its pair then.
    /// </summary>
    public PairTab? SelectedPair
    {
        get => _selectedPair;
        set
        {
            if (value is null || value == _selectedPair) return;
            _selectedPair = value;
            OnPropertyChanged();
            _ = LoadAsync();
        }
    }

    public async Task LoadAsync()
    {
        if (_selectedPair is null) return;
        string symbol = Symbol, tf = Timeframe;
        var bars = await _api.GetBarsAsync(symbol, tf);
        // A later load for another pair or timeframe may have finished first.
        if (symbol != Symbol || tf != Timeframe) return;
        Bars = bars.ToList();
        BarsChanged?.Invoke();
    }

    /// <summary>A tick of this chart's symbol moves the last candle, or opens the next one.</summary>
    public void ApplyQuote(Quote quote)
    {
        if (quote.Symbol != Symbol || Bars.Count == 0) return;
        var last = Bars[^1];
        var closed = Fold(ref last, quote.Bid, Timeframe, DateTime.UtcNow);
        if (closed is not null) Bars.Add(last!);
        BarsChanged?.Invoke();
    }

    public static TimeSpan Period(string timeframe) => TimeSpan.FromMinutes(timeframe switch
    {
        "M1" => 1, "M5" => 5, "M15" => 15, "M30" => 30, "H1" => 60, "H4" => 240,
        "D1" => 1440, "W1" => 10080, "MN1" => 43200, _ => 60,
    });

    /// <summary>
    /// Folds a price into the bar being formed. Once the bar's period has passed, the price opens
    /// a new bar in <paramref name="bar"/> and the finished one is returned.
    /// </summary>
    public static Bar? Fold(ref Bar? bar, double price, string timeframe, DateTime now)
    {
        var period = Period(timeframe);
        if (bar is not null && now < bar.Time + period)
        {
            bar.Close = price;
            bar.High = Math.Max(bar.High, price);
            bar.Low = Math.Min(bar.Low, price);
            return null;
        }
        var closed = bar;
        var start = new DateTime(now.Ticks - now.Ticks % period.Ticks, now.Kind);
        bar = new Bar { Time = start, Open = price, High = price, Low = price, Close = price };
        return closed;
    }
}
