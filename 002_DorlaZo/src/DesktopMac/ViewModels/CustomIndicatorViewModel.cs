using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// Write an iCustom-style indicator in MQL4, compile and run it on the server over the last bars
/// of a chart, and keep a library of saved indicators. The window draws what Run returns.
/// </summary>
public partial class CustomIndicatorViewModel : ObservableObject
{
    private readonly ApiService _api;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _symbol = "EURUSD";
    [ObservableProperty] private string _selectedTimeframe = "H1";
    [ObservableProperty] private int _bars = 500;
    [ObservableProperty] private int _plotCount = 1;
    [ObservableProperty] private string _source = "";
    [ObservableProperty] private CustomIndicatorDto? _selectedIndicator;
    [ObservableProperty] private string _status = "";

    public string[] Timeframes { get; } = { "M1", "M5", "M15", "M30", "H1", "H4", "D1" };
    public ObservableCollection<CustomIndicatorDto> Indicators { get; } = new();

    /// <summary>Raised with each successful run; the window plots it.</summary>
    public event Action<CustomIndicatorRunResult>? PlotRequested;

    public CustomIndicatorViewModel(ApiService api) => _api = api;

    public Task LoadAsync() => Refresh();

    // Picking a saved indicator opens it in the editor.
    partial void OnSelectedIndicatorChanged(CustomIndicatorDto? value)
    {
        if (value is null) return;
        Name = value.Name;
        Source = value.Source;
        PlotCount = value.PlotCount;
    }

    [RelayCommand]
    private async Task Compile()
    {
        try
        {
            var r = await _api.CompileCustomIndicatorAsync(Source);
            Status = r is { Success: true } ? "Compiled OK" : r?.Message ?? "Compile failed";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Run()
    {
        try
        {
            var r = await _api.RunCustomIndicatorAsync(Source, Symbol, SelectedTimeframe, Bars, PlotCount);
            if (r is null) return;
            PlotRequested?.Invoke(r);
            Status = $"Ran on {Symbol} {SelectedTimeframe}: {r.Plots.Count} plot(s)";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // Saving under the name of the indicator being edited updates it; a new name adds one.
            int? id = SelectedIndicator?.Name == Name ? SelectedIndicator.Id : null;
            var saved = await _api.SaveCustomIndicatorAsync(id, Name, Source, "{}", "[]", PlotCount, false);
            await Refresh();
            Status = $"Saved {saved?.Name}";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Refresh()
    {
        try
        {
            var list = await _api.ListCustomIndicatorsAsync();
            Indicators.Clear();
            foreach (var i in list) Indicators.Add(i);
            Status = $"{Indicators.Count} saved indicator(s)";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Delete(CustomIndicatorDto? indicator)
    {
        if (indicator is null) return;
        try
        {
            await _api.RemoveCustomIndicatorAsync(indicator.Id);
            Indicators.Remove(indicator);
            Status = $"Deleted {indicator.Name}";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
