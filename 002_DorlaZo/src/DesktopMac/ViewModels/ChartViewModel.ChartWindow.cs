using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.Services;
using DorlaZo.DesktopMac.ViewModels.Controlls;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>The chart window's part: one symbol and timeframe, drawn as candles or transformed.</summary>
public partial class ChartViewModel
{
    public ChartViewModel(ApiService api, SignalRService signalR, string symbol, string timeframe) : this(api)
    {
        SelectedPair = new PairTab(symbol) { Timeframe = timeframe };
        signalR.QuoteReceived += q => Dispatcher.UIThread.Post(() => ApplyQuote(q));
    }

    public string Title => $"{Symbol}, {Timeframe}";

    public string[] ChartTypes { get; } = { "Candles", "Heikin-Ashi", "Renko", "Range" };
    [ObservableProperty] private string _chartType = "Candles";
    partial void OnChartTypeChanged(string value) => BarsChanged?.Invoke();

    /// <summary>The bars as drawn: as they are, or through ChartTransforms ("heikinashi", "renko", "range").</summary>
    public List<Ohlc> Candles
    {
        get
        {
            var bars = Bars.Select(b => new Ohlc(b.Time, b.Open, b.High, b.Low, b.Close)).ToList();
            return ChartType == "Candles" ? bars : ChartTransforms.Transform(bars, ChartType.ToLowerInvariant().Replace("-", ""));
        }
    }
}
