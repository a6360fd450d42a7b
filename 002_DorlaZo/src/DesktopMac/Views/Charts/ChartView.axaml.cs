using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using DorlaZo.DesktopMac.ViewModels;
using ScottPlot;

namespace DorlaZo.DesktopMac.Views.Charts;

/// <summary>Candles of a <see cref="ChartViewModel"/>, redrawn whenever its bars change.</summary>
public partial class ChartView : UserControl
{
    private ChartViewModel? _chart;
    private bool? _sequentialAxis;

    public ChartView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (_chart is not null) _chart.BarsChanged -= OnBarsChanged;
            _chart = DataContext as ChartViewModel;
            if (_chart is not null) _chart.BarsChanged += OnBarsChanged;
            OnBarsChanged();
        };
    }

    private void OnBarsChanged() => Dispatcher.UIThread.Post(Render);

    private void Render()
    {
        var plot = Plot.Plot;
        plot.Clear();
        if (_chart is { Bars.Count: > 0 } chart)
        {
            var span = ChartViewModel.Period(chart.Timeframe);
            var candles = chart.Candles.Select(b => new OHLC(b.Open, b.High, b.Low, b.Close, b.Time, span)).ToList();
            // Renko and range bricks have no time spacing of their own: they are drawn one after another.
            var plotted = plot.Add.Candlestick(candles);
            plotted.Sequential = chart.ChartType is "Renko" or "Range";
            // A new bottom axis only when the kind changes: mouse zoom and pan look up the axis of the last layout.
            if (plotted.Sequential != _sequentialAxis)
            {
                if (plotted.Sequential) plot.Axes.NumericTicksBottom();
                else plot.Axes.DateTimeTicksBottom();
                _sequentialAxis = plotted.Sequential;
            }
            plot.Title($"{chart.Symbol} {chart.Timeframe}");
            plot.Axes.AutoScale();
        }
        Plot.Refresh();
    }
}
