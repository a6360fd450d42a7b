/*
 * Drives the EA manager. LoadAsync lists the built-in MA crossover, the names in local EaStudio
 * storage and the API's symbols. CreateEa turns the form into an EA, which Attach hands to
 * ExpertAdvisorHost or RunBacktest runs through StrategyTester. AttachedEAs is the host's own
 * list, so attached EAs appear without being copied here.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.EA.Mql4;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// EA manager: attaches the built-in MA crossover or an EA of the local library to live trading
/// through the app's ExpertAdvisorHost, and backtests it on the last 500 bars.
/// </summary>
public partial class EAViewModel : ObservableObject
{
    private const string MaCrossover = "MA Crossover";
    private readonly ExpertAdvisorHost _host;
    private readonly ApiService _api;
    private readonly StrategyTester _tester;
    private readonly EaStorage _storage = new();

    public ObservableCollection<AttachedEaInfo> AttachedEAs => _host.AttachedList;
    public ObservableCollection<string> AvailableStrategies { get; } = new();
    public ObservableCollection<string> Symbols { get; } = new();
    public string[] Timeframes { get; } = { "M1", "M5", "M15", "M30", "H1", "H4", "D1" };

    [ObservableProperty] private string? _selectedStrategy;
    [ObservableProperty] private string? _selectedSymbol;
    [ObservableProperty] private string _selectedTimeframe = "M5";
    [ObservableProperty] private int _fastMaPeriod = 9;
    [ObservableProperty] private int _slowMaPeriod = 21;
    [ObservableProperty] private double _lots = 0.01;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isBacktesting;
    [ObservableProperty] private string _backtestReport = "";

    public EAViewModel(ExpertAdvisorHost host, ApiService api)
    {
        _host = host;
        _api = api;
        _tester = new StrategyTester(api);
    }

    public async Task LoadAsync()
    {
        // Adds to the lists without clearing them; the ??= keeps any strategy and symbol already
        // chosen.
        AvailableStrategies.Add(MaCrossover);
        foreach (var name in _storage.ListNames()) AvailableStrategies.Add(name);
        SelectedStrategy ??= MaCrossover;
        foreach (var s in await _api.GetSymbolsAsync()) Symbols.Add(s.Name);
        SelectedSymbol ??= Symbols.FirstOrDefault();
    }

    /// <summary>A new EA from the form, or null with the reason in StatusText.</summary>
    private IExpertAdvisor? CreateEa()
    {
        if (SelectedSymbol is not { } symbol) { StatusText = "Choose a symbol."; return null; }
        // The period and lot checks apply whichever strategy is selected.
        if (FastMaPeriod >= SlowMaPeriod) { StatusText = "The fast MA period must be below the slow one."; return null; }
        if (Lots <= 0) { StatusText = "Lots must be above 0."; return null; }
        // A library EA is used when a name other than the crossover loads from storage; if loading
        // returns null, the MA crossover is built instead.
        return SelectedStrategy is { } name && name != MaCrossover && _storage.Load(name) is { } program
            ? new Mql4ExpertAdvisor(program, name, symbol, SelectedTimeframe)
            : new MovingAverageCrossoverEA(symbol, SelectedTimeframe, FastMaPeriod, SlowMaPeriod, Lots);
    }

    [RelayCommand]
    private async Task Attach()
    {
        if (CreateEa() is not { } ea) return;
        // A start failure is reported, and the attached message is skipped.
        try { await _host.AttachAsync(ea); }
        catch (Exception ex) { StatusText = $"{ea.Name} failed to start: {ex.Message}"; return; }
        StatusText = $"{ea.Name} attached to {ea.Symbol} {ea.Timeframe}";
    }

    [RelayCommand]
    private async Task Detach(AttachedEaInfo info)
    {
        // Detaches by the entry's Key; the name and chart in the status come from the list entry.
        await _host.DetachAsync(info.Key);
        StatusText = $"{info.Name} detached from {info.Symbol} {info.Timeframe}";
    }

    [RelayCommand]
    private async Task RunBacktest()
    {
        if (CreateEa() is not { } ea) return;
        IsBacktesting = true;
        try
        {
            var r = await _tester.RunAsync(ea, 500);
            // The difference is signed, so a balance going from 10000 to 10012.5 shows "+12.50",
            // followed by the tester's log lines.
            BacktestReport = $"{ea.Name} on {ea.Symbol} {ea.Timeframe}, last 500 bars\n"
                + $"Trades: {r.Trades}\nBalance: {r.StartBalance:F2} -> {r.EndBalance:F2} ({r.EndBalance - r.StartBalance:+0.00;-0.00})\n\n"
                + string.Join("\n", r.Log);
        }
        catch (Exception ex)
        {
            // Any failure replaces the whole report with the error message.
            BacktestReport = ex.Message;
        }
        finally
        {
            IsBacktesting = false;
        }
    }
}
