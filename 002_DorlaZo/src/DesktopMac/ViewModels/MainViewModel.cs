/*
 * Drives the main window from the server's symbol list and the hub's live events. LoadAsync must
 * run first: it captures the UI context that OnUi posts hub events to, builds one PairTab per
 * symbol, selects the first visible one and subscribes to quotes. Tab selection is the centre of
 * the state: it sets both charts, resets the active EA's tick count and raises change notices for
 * every property that reads through SelectedPairTab. Each quote updates both charts, goes to the
 * attached EAs, and is folded into a forming bar per symbol and timeframe, so EAs also receive
 * closed bars.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.EA;
using DorlaZo.Desktop.EA.Mql4;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels.Controlls;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// The main window: pair tabs with their timeframe and sizing, two charts (the selected tab's
/// pair on the left, the next tab's on the right), the balance panel, the title bar, and the EA
/// attached to the active (left) chart. It also hands every tick, and the bars the ticks close,
/// to the attached EAs.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly ApiService _api;
    private readonly SignalRService _signalR;
    private readonly ExpertAdvisorHost _host;
    /// <summary>
    /// Every tab, including ones the filter hides; AllPairTabs holds only the visible ones, and the
    /// right chart's pair is chosen from this list.
    /// </summary>
    private readonly List<PairTab> _tabs = new();
    /// <summary>
    /// Bar still forming per "symbol/timeframe" key, for example "EURUSD/H1"; a missing key means
    /// no bar has started yet.
    /// </summary>
    private readonly Dictionary<string, Bar?> _formingBars = new();
    private SynchronizationContext? _ui;
    /// <summary>
    /// Account login kept from LoadAsync so RecalculateBalance can read the same account again.
    /// </summary>
    private long _login;
    /// <summary>
    /// Ticks seen for the EA on the active chart since the tab, its timeframe or the attachment
    /// last changed; shown in MT4Status.
    /// </summary>
    private int _ticksToActiveEa;

    public ObservableCollection<PairTab> AllPairTabs { get; } = new();
    public ChartViewModel LeftChart { get; }
    public ChartViewModel RightChart { get; }

    [ObservableProperty] private PairTab? _selectedPairTab;
    [ObservableProperty] private string _pairFilter = "";
    [ObservableProperty] private double _currentBalance;
    [ObservableProperty] private double _balancePercentage = 100;
    [ObservableProperty] private double _buttonBalance;
    [ObservableProperty] private string _mT4Status = "No EA attached";
    /// <summary>Name picked in the navigator; a name from the local library attaches that EA.</summary>
    [ObservableProperty] private string? _selectedExpert;

    public string Symbol => SelectedPairTab?.Symbol ?? "";
    public string Timeframe => SelectedPairTab?.Timeframe ?? "H1";
    public event EventHandler<string>? SymbolChanged;
    /// <summary>Raised with the new timeframe when the selected tab's timeframe changes.</summary>
    public event EventHandler<string>? TimeframeChanged;

    public MainViewModel(ApiService api, SignalRService signalR, ExpertAdvisorHost host)
    {
        _api = api;
        _signalR = signalR;
        _host = host;
        LeftChart = new ChartViewModel(api);
        RightChart = new ChartViewModel(api);
        // The handler starts OnQuoteAsync without awaiting it, so the UI thread is not held while
        // EAs process a tick.
        _signalR.QuoteReceived += q => OnUi(() => _ = OnQuoteAsync(q));
        _signalR.AccountSnapshot += a => OnUi(() => CurrentBalance = a.Balance);
        _signalR.AccountUpdated += a => OnUi(() => CurrentBalance = a.Balance);
        // Any attach or detach rewrites the status text.
        _host.AttachedList.CollectionChanged += (_, _) => UpdateMt4Status();
    }

    /// <summary>After sign-in: the server's symbols as tabs, the account's balance, live quotes.</summary>
    public async Task LoadAsync(long login)
    {
        // Hub events come on other threads; the window's bindings need them on the UI thread.
        // Without a UI (tests) they are handled where they arrive.
        _ui = SynchronizationContext.Current as AvaloniaSynchronizationContext;
        _login = login;
        var symbols = await _api.GetSymbolsAsync();
        _tabs.Clear();
        _tabs.AddRange(symbols.Select(s => new PairTab(s.Name)));
        ApplyFilter();
        SelectedPairTab = AllPairTabs.FirstOrDefault();
        // The balance is read only after the tabs are built and one is selected.
        var account = await _api.GetAccountAsync(login);
        if (account is not null) CurrentBalance = account.Balance;
        await _signalR.SubscribeSymbolsAsync(symbols.Select(s => s.Name).ToArray());
    }

    private void OnUi(Action action)
    {
        // With no captured context the action runs at once on the calling thread.
        if (_ui is null) action();
        else _ui.Post(_ => action(), null);
    }

    private async Task OnQuoteAsync(Quote quote)
    {
        LeftChart.ApplyQuote(quote);
        RightChart.ApplyQuote(quote);
        // The count rises only for quotes on the left chart's symbol while an EA is attached to
        // that chart's symbol and timeframe.
        if (quote.Symbol == LeftChart.Symbol && _host.AttachedList.Any(IsOnActiveChart))
        {
            _ticksToActiveEa++;
            UpdateMt4Status();
        }
        await _host.DispatchTickAsync(quote);
        // Each attached EA's timeframe gets the bars its ticks close.
        foreach (var ea in _host.AttachedList.Where(a => a.Symbol == quote.Symbol).ToList())
        {
            var key = ea.Symbol + "/" + ea.Timeframe;
            _formingBars.TryGetValue(key, out var bar);
            // Fold updates the forming bar from the bid and returns a closed bar when this tick
            // completes one, otherwise null; the ref update is stored back under the key.
            var closed = ChartViewModel.Fold(ref bar, quote.Bid, ea.Timeframe, DateTime.UtcNow);
            _formingBars[key] = bar;
            if (closed is not null) await _host.DispatchBarAsync(ea.Symbol, ea.Timeframe, closed);
        }
    }

    // ── Pair tabs ──────────────────────────────────────────────

    partial void OnSelectedPairTabChanged(PairTab? value)
    {
        if (value is null) return;
        LeftChart.SelectedPair = value;
        int i = _tabs.IndexOf(value);
        // The right chart shows the next tab in the full list and wraps around: with three tabs
        // and the third selected, it shows the first. With one tab both charts show it.
        RightChart.SelectedPair = _tabs.Count > 1 ? _tabs[(i + 1) % _tabs.Count] : value;
        _ticksToActiveEa = 0;
        UpdateMt4Status();
        OnPropertyChanged(nameof(Symbol));
        OnPropertyChanged(nameof(Timeframe));
        // These properties read from the selected tab, so their bindings must be told it changed.
        OnPropertyChanged(nameof(SelectedDeposit));
        OnPropertyChanged(nameof(SelectedLotSize));
        OnPropertyChanged(nameof(TotalLotSize));
        OnPropertyChanged(nameof(SelectedCycle));
        OnPropertyChanged(nameof(SameLevelBarCount));
        OnPropertyChanged(nameof(SameLevelChaseRange));
        OnPropertyChanged(nameof(SameLevelEquityRatio));
        SymbolChanged?.Invoke(this, value.Symbol);
    }

    partial void OnPairFilterChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var selected = SelectedPairTab;
        AllPairTabs.Clear();
        // Symbols are matched case-insensitively on the trimmed filter text; an empty or blank
        // filter shows every tab.
        foreach (var tab in _tabs.Where(t => string.IsNullOrWhiteSpace(PairFilter)
                     || t.Symbol.Contains(PairFilter.Trim(), StringComparison.OrdinalIgnoreCase)))
            AllPairTabs.Add(tab);
        // The earlier selection is set again only if it still passes the filter.
        if (selected is not null && AllPairTabs.Contains(selected)) SelectedPairTab = selected;
    }

    [RelayCommand]
    private void ClearPairFilter() => PairFilter = "";

    /// <summary>Opens another tab on the selected pair, with its own timeframe and sizing.</summary>
    [RelayCommand]
    private void AddTab()
    {
        var symbol = SelectedPairTab?.Symbol ?? _tabs.FirstOrDefault()?.Symbol;
        if (symbol is null) return;
        // The same symbol may have several tabs; each PairTab keeps its own timeframe and sizing.
        var tab = new PairTab(symbol);
        _tabs.Add(tab);
        ApplyFilter();
        SelectedPairTab = tab;
    }

    [RelayCommand]
    private async Task SelectTabTimeframe(string timeframe)
    {
        if (SelectedPairTab is not { } tab) return;
        tab.Timeframe = timeframe;
        OnPropertyChanged(nameof(Timeframe));
        TimeframeChanged?.Invoke(this, timeframe);
        _ticksToActiveEa = 0;
        UpdateMt4Status();
        // Only charts showing this tab reload; with a single tab both charts show it and both
        // reload.
        if (LeftChart.SelectedPair == tab) await LeftChart.LoadAsync();
        if (RightChart.SelectedPair == tab) await RightChart.LoadAsync();
    }

    // ── The selected tab's values ──────────────────────────────

    public decimal? SelectedDeposit
    {
        // Sizing values read and write the selected tab; with no tab, writes are dropped and reads
        // give null or 0.
        get => SelectedPairTab?.Deposit;
        set { if (SelectedPairTab is { } t) { t.Deposit = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalLotSize)); } }
    }

    public double SelectedLotSize
    {
        get => SelectedPairTab?.LotSize ?? 0;
        set { if (SelectedPairTab is { } t) { t.LotSize = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalLotSize)); } }
    }

    /// <summary>The lot size per 1000 of deposit: 0.01 on 60000 gives 0.60.</summary>
    public string TotalLotSize => ((double)(SelectedDeposit ?? 0) / 1000 * SelectedLotSize).ToString("F2");

    public decimal? SelectedCycle
    {
        get => SelectedPairTab?.Cycle;
        set { if (SelectedPairTab is { } t) { t.Cycle = value; OnPropertyChanged(); } }
    }

    public int SameLevelBarCount
    {
        get => SelectedPairTab?.SameLevelBarCount ?? 0;
        set { if (SelectedPairTab is { } t) { t.SameLevelBarCount = value; OnPropertyChanged(); } }
    }

    public double SameLevelChaseRange
    {
        get => SelectedPairTab?.SameLevelChaseRange ?? 0;
        set { if (SelectedPairTab is { } t) { t.SameLevelChaseRange = value; OnPropertyChanged(); } }
    }

    public double SameLevelEquityRatio
    {
        get => SelectedPairTab?.SameLevelEquityRatio ?? 0;
        set { if (SelectedPairTab is { } t) { t.SameLevelEquityRatio = value; OnPropertyChanged(); } }
    }

    // ── Balance panel ──────────────────────────────────────────

    /// <summary>Reads the balance again and sets the button balance to its chosen share.</summary>
    [RelayCommand]
    private async Task RecalculateBalance()
    {
        var account = await _api.GetAccountAsync(_login);
        if (account is not null) CurrentBalance = account.Balance;
        // With a balance of 10000 and 25 percent this gives 2500.00. If the account comes back
        // null, the last known balance is used.
        ButtonBalance = Math.Round(CurrentBalance * BalancePercentage / 100, 2);
    }

    // ── Title bar (the title bar hands over its window) ────────

    [RelayCommand]
    private void Minimize(Window? window)
    {
        if (window is not null) window.WindowState = WindowState.Minimized;
    }

    [RelayCommand]
    private void Maximize(Window? window)
    {
        if (window is not null)
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    [RelayCommand]
    private void Close(Window? window) => window?.Close();

    // ── EA on the active chart ─────────────────────────────────

    [RelayCommand]
    private void SelectExpert(object? expert) => SelectedExpert = expert?.ToString();

    /// <summary>
    /// An EA counts as on the active chart only when both its symbol and timeframe match the left
    /// chart.
    /// </summary>
    private bool IsOnActiveChart(AttachedEaInfo ea) => ea.Symbol == LeftChart.Symbol && ea.Timeframe == LeftChart.Timeframe;

    [RelayCommand]
    private async Task AttachToActiveChart()
    {
        string symbol = LeftChart.Symbol, tf = LeftChart.Timeframe;
        // Nothing is attached until the left chart has a symbol.
        if (symbol.Length == 0) return;
        var storage = new EaStorage();
        // A navigator name that loads from local storage becomes an Mql4 EA; with no name, or one
        // that does not load, the moving average crossover EA is attached instead.
        IExpertAdvisor ea = SelectedExpert is { } name && storage.Load(name) is { } program
            ? new Mql4ExpertAdvisor(program, name, symbol, tf)
            : new MovingAverageCrossoverEA(symbol, tf);
        _ticksToActiveEa = 0;
        try { await _host.AttachAsync(ea); }
        catch (Exception ex) { MT4Status = $"{ea.Name} failed to start: {ex.Message}"; }
    }

    [RelayCommand]
    private async Task DetachChart()
    {
        // A snapshot is iterated because each detach changes AttachedList.
        foreach (var ea in _host.AttachedList.Where(IsOnActiveChart).ToList())
            await _host.DetachAsync(ea.Key);
    }

    private void UpdateMt4Status()
    {
        var attached = _host.AttachedList.Where(IsOnActiveChart).Select(a => a.Name).ToList();
        MT4Status = attached.Count == 0
            ? "No EA attached"
            : $"{string.Join(", ", attached)} on {LeftChart.Symbol} {LeftChart.Timeframe} · {_ticksToActiveEa} ticks";
    }
}
