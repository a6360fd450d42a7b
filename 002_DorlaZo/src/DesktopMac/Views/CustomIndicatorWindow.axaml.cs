/*
 * Builds the view model from the app's service container, styles the chart dark and redraws it
 * whenever the view model raises its plot event with a run result. Loading starts once the window
 * opens. Each redraw clears the chart and adds one line per plot, keyed by bar position and
 * coloured from a repeating palette.
 */
using Avalonia.Controls;
using DorlaZo.DesktopMac.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using ScottPlot;
using ScottPlot.Avalonia;
using System.Collections.Generic;
using System.Linq;

namespace DorlaZo.DesktopMac.Views;

public partial class CustomIndicatorWindow : Window
{
    // Chart palette for multi-line indicator plots.
    private static readonly string[] PlotColors =
    {
        "#3B82F6", "#22C55E", "#F59E0B", "#EF4444", "#A855F7", "#14B8A6"
    };

    public CustomIndicatorWindow()
    {
        InitializeComponent();
        var vm = new CustomIndicatorViewModel(App.Services.GetRequiredService<ApiService>());
        DataContext = vm;
        StylePlot();
        // Subscribing before Opened fires ensures results raised during LoadAsync are drawn.
        vm.PlotRequested += RenderPlots;
        Opened += async (_, _) => await vm.LoadAsync();
    }

    // Dark theme, and clear the plot's default mouse interactions.
    private void StylePlot()
    {
        var avaPlot = this.FindControl<AvaPlot>("Plot");
        if (avaPlot is null) return;
        var p = avaPlot.Plot;
        p.FigureBackground.Color = Color.FromHex("#0D1117");
        p.DataBackground.Color = Color.FromHex("#0D1117");
        p.Axes.Color(Color.FromHex("#1E3A5F"));
        p.Grid.MajorLineColor = Color.FromHex("#1E3A5F");

        // Clearing the responses removes all mouse interactions, so the user cannot pan or zoom.
        avaPlot.UserInputProcessor.UserActionResponses.Clear();
        avaPlot.Refresh();
    }

    // Draw every plot buffer over its bar index, dropping missing (null or NaN) points.
    private void RenderPlots(CustomIndicatorRunResult result)
    {
        var avaPlot = this.FindControl<AvaPlot>("Plot");
        if (avaPlot is null) return;
        var p = avaPlot.Plot;
        p.Clear();

        int colorIndex = 0;
        foreach (CustomIndicatorPlot plot in result.Plots)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            for (int i = 0; i < plot.Points.Length; i++)
            {
                double? v = plot.Points[i].Value;
                // X stays the original bar index, so a gap is bridged: values 1, null, 3 give
                // points (0,1) and (2,3) joined by one segment.
                if (v is double d && !double.IsNaN(d)) { xs.Add(i); ys.Add(d); }
            }
            // A plot with no usable values is skipped without consuming a colour.
            if (xs.Count == 0) continue;

            var scatter = p.Add.Scatter(xs.ToArray(), ys.ToArray());
            // With six colours, the seventh drawn plot reuses the first.
            scatter.Color = Color.FromHex(PlotColors[colorIndex % PlotColors.Length]);
            scatter.MarkerSize = 0;
            scatter.LineWidth = 1.5f;
            colorIndex++;
        }
        p.Axes.AutoScale();
        avaPlot.Refresh();
    }
}
