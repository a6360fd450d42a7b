/*
 * Backs the EA Studio window. It keeps the open EA's source and saved id, sends library, compile,
 * export, share, backtest and debug requests through EaStudioApi, and reports back through
 * observable properties, collections and events that the window handles. Results and errors go to
 * the Console list through Log, and errors also go to StatusText. The debugger part takes its
 * session id from each DebugState and steps the session with mode strings. On each pause it marks
 * the line and re-evaluates every watch, and breakpoints kept here are pushed to the session
 * whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// EA Studio: the EA library, compile, format, .ea4 export/import, sharing, backtest and the debugger,
/// all through EaStudioApi; the window shows what it raises.
/// </summary>
public partial class EaStudioViewModel : ObservableObject
{
    private readonly EaStudioApi _api;
    /// <summary>
    /// Null while the open EA has never been saved; Delete, Export and Share refuse to run without
    /// it.
    /// </summary>
    private int? _eaId;
    /// <summary>
    /// Non-null only between a debug start and the end of that session.
    /// </summary>
    private string? _sessionId;
    /// <summary>
    /// At most one breakpoint per line, since toggling and setting a condition both remove the
    /// line's entry first.
    /// </summary>
    private readonly List<Breakpoint> _breakpoints = new();
    /// <summary>
    /// Passed as the inputs of every backtest and debug start.
    /// </summary>
    private readonly Dictionary<string, string> _params = new();

    [ObservableProperty] private string _name = "Untitled";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _chartTitle = "";
    [ObservableProperty] private string _symbol = "EURUSD";
    [ObservableProperty] private string _timeframe = "H1";
    [ObservableProperty] private DateTime _fromDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _toDate = DateTime.Today;
    [ObservableProperty] private double _initialBalance = 10000;
    [ObservableProperty] private double _spreadPoints = 10;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private string _watchExpression = "";

    public string Source { get; private set; } = "";
    public ObservableCollection<EaDto> Eas { get; } = new();
    public ObservableCollection<EaCandidateItem> Problems { get; } = new();
    public ObservableCollection<EaLogLine> Console { get; } = new();
    public ObservableCollection<WatchItem> Watches { get; } = new();
    public ObservableCollection<NavSymbolRow> Symbols { get; } = new();
    public string[] Timeframes { get; } = { "M1", "M5", "M15", "M30", "H1", "H4", "D1" };
    public double[] EquityValues { get; private set; } = Array.Empty<double>();
    public IEnumerable<Breakpoint> Breakpoints => _breakpoints;

    public event Action<string>? LoadSourceRequested;
    public event Action<string>? FormatRequested;
    public event Action<int>? RevealLineRequested;
    public event Action<int?>? CurrentLineChanged;
    public event Action? BreakpointsChanged;
    public event Action? ResultUpdated;
    public event Action<string>? CopyToClipboardRequested;

    /// <summary>
    /// The window supplies these callbacks, and the caret line defaults to 1. A null file callback
    /// makes Import do nothing and makes Export skip the save.
    /// </summary>
    public Func<int> CaretLineProvider { get; set; } = () => 1;
    public Func<string, byte[], Task<bool>>? SaveFileRequested { get; set; }
    public Func<Task<(string name, byte[] bytes)?>>? OpenFileRequested { get; set; }

    public EaStudioViewModel(EaStudioApi api)
    {
        _api = api;
        // Set on the field, so the title "EURUSD,H1" exists before any change notification; the
        // two change hooks keep it as symbol,timeframe afterwards.
        _chartTitle = $"{_symbol},{_timeframe}";
    }

    partial void OnSymbolChanged(string value) => ChartTitle = $"{value},{Timeframe}";
    partial void OnTimeframeChanged(string value) => ChartTitle = $"{Symbol},{value}";

    /// <summary>
    /// Source mirrors the editor text, and the commands read it rather than asking the editor.
    /// </summary>
    public void OnEditorTextChanged(string text) => Source = text;

    public void SetSymbols(string[] symbols)
    {
        Symbols.Clear();
        foreach (var s in symbols)
            Symbols.Add(new NavSymbolRow { Name = s });
        // The current symbol is kept if it is listed; otherwise the first symbol is chosen, and an
        // empty list leaves it as it is.
        if (symbols.Length > 0 && !symbols.Contains(Symbol))
            Symbol = symbols[0];
    }

    public void SyncSymbol(string symbol) => Symbol = symbol;
    public void SyncTimeframe(string timeframe) => Timeframe = timeframe;

    [RelayCommand]
    private void InsertSymbol(NavSymbolRow row) => Symbol = row.Name;

    // ---- library

    [RelayCommand]
    private async Task LoadEas()
    {
        try
        {
            var eas = await _api.ListAsync();
            Eas.Clear();
            foreach (var ea in eas)
                Eas.Add(ea);
        }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    [RelayCommand]
    private async Task SelectEa(EaDto ea)
    {
        try
        {
            var full = await _api.GetAsync(ea.Id);
            // A missing EA is ignored, and the editor keeps its text.
            if (full is null)
                return;
            Open(full);
        }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    private void Open(EaDto ea)
    {
        _eaId = ea.Id;
        Name = ea.Name;
        Source = ea.Source;
        Problems.Clear();
        // The problem list is cleared because it belonged to the previous source, and the editor
        // is asked to load the text only after Source is set.
        LoadSourceRequested?.Invoke(Source);
        StatusText = ea.Name;
    }

    [RelayCommand]
    private void New()
    {
        _eaId = null;
        Name = "Untitled";
        Source = "";
        Problems.Clear();
        LoadSourceRequested?.Invoke(Source);
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // With no id, the save creates a new EA; keeping the returned id makes later saves
            // update that EA.
            var saved = await _api.SaveAsync(_eaId, Name, Source);
            _eaId = saved.Id;
            Log("info", $"Saved {saved.Name}");
            await LoadEas();
        }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (_eaId is not { } id)
        {
            Log("error", "Nothing to delete: the EA is not saved");
            return;
        }
        try
        {
            await _api.RemoveAsync(id);
            Log("info", $"Deleted {Name}");
            // Deleting resets the editor to a new unsaved EA before reloading the list.
            New();
            await LoadEas();
        }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    // ---- compile / format / .ea4

    [RelayCommand]
    private async Task Compile()
    {
        if (string.IsNullOrWhiteSpace(Source))
        {
            Log("error", "Nothing to compile: the source is empty");
            return;
        }
        try
        {
            var result = await _api.CompileAsync(Source);
            // The problem list is replaced only once a result arrives, so a failed request keeps
            // the old list.
            Problems.Clear();
            foreach (var e in result.Errors)
                Problems.Add(new EaCandidateItem(e.Line, e.Column, e.Message, e.Severity));
            Log(result.Success ? "info" : "error", result.Message);
            StatusText = result.Success ? "Compiled" : $"{Problems.Count} problem(s)";
        }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    [RelayCommand]
    private void SelectItem(EaCandidateItem item) => RevealLineRequested?.Invoke(item.Line);

    /// <summary>
    /// The formatted text goes to the window; Source changes only when the editor reports new text.
    /// </summary>
    [RelayCommand]
    private void Format() => FormatRequested?.Invoke(Mql4Formatter.Format(Source));

    [RelayCommand]
    private async Task Export()
    {
        if (_eaId is not { } id)
        {
            Log("error", "Save the EA before exporting it");
            return;
        }
        try
        {
            // The compiled file is fetched by saved id, and unsaved editor changes are not sent.
            var bytes = await _api.DownloadCompiledAsync(id);
            // Only a callback that reports true logs the export.
            if (SaveFileRequested is not null && await SaveFileRequested(Name + ".ea4", bytes))
                Log("info", $"Exported {Name}.ea4");
        }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    [RelayCommand]
    private async Task Share()
    {
        if (_eaId is not { } id)
        {
            Log("error", "Save the EA before sharing it");
            return;
        }
        try
        {
            var shared = await _api.ShareAsync(id);
            CopyToClipboardRequested?.Invoke(shared.Url);
            Log("info", $"Copied the link to {Name}: {shared.Url}");
        }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    [RelayCommand]
    private async Task Import()
    {
        if (OpenFileRequested is null || await OpenFileRequested() is not { } file)
            return;
        try
        {
            // The EA name is the file name without its extension, and the bytes travel as Base64;
            // the imported EA is opened after the list reloads.
            var ea = await _api.UploadCompiledAsync(Path.GetFileNameWithoutExtension(file.name), Convert.ToBase64String(file.bytes));
            Log("info", $"Imported {ea.Name}");
            await LoadEas();
            Open(ea);
        }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    // ---- backtest

    [RelayCommand]
    private async Task Backtest()
    {
        if (string.IsNullOrWhiteSpace(Source))
        {
            Log("error", "Nothing to backtest: the source is empty");
            return;
        }
        try
        {
            StatusText = "Backtesting…";
            var r = await _api.BacktestAsync(Source, Symbol, Timeframe, FromDate, ToDate, InitialBalance, _params, SpreadPoints);
            // Log lines are appended, so console output from earlier runs stays.
            foreach (var line in r.Log)
                Console.Add(line);
            EquityValues = r.Equity;
            StatusText = $"Balance {r.FinalBalance:F2}";
            Log("info", $"Backtest: {r.Trades} trade(s), final balance {r.FinalBalance:F2}");
            // Raised after EquityValues is replaced, so handlers read the new curve.
            ResultUpdated?.Invoke();
        }
        catch (Exception ex) { Log("error", ex.Message); StatusText = "Backtest failed"; }
    }

    // ---- debugger

    public void ToggleBreakpoint(int line)
    {
        // RemoveAll returns how many entries it removed. Zero means the line had no breakpoint, so
        // one without a condition is added.
        if (_breakpoints.RemoveAll(b => b.Line == line) == 0)
            _breakpoints.Add(new Breakpoint { Line = line });
        // Not awaited; the sync logs its own errors.
        _ = SyncBreakpointsAsync();
    }

    public void SetBreakpointCondition(int line, string? condition)
    {
        _breakpoints.RemoveAll(b => b.Line == line);
        // Replaces any breakpoint on the line, or adds one if there was none.
        _breakpoints.Add(new Breakpoint { Line = line, Condition = condition });
        _ = SyncBreakpointsAsync();
    }

    private async Task SyncBreakpointsAsync()
    {
        // The window is told of every change, with or without a session.
        BreakpointsChanged?.Invoke();
        if (_sessionId is null)
            return;
        // A copy is sent, so later edits to the list do not affect the request.
        try { await _api.DebugBreakpointsAsync(_sessionId, _breakpoints.ToList()); }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    [RelayCommand]
    private async Task StartDebug()
    {
        if (string.IsNullOrWhiteSpace(Source))
        {
            Log("error", "Nothing to debug: the source is empty");
            return;
        }
        // Any running session is stopped before a new one starts with the current breakpoints.
        if (_sessionId is not null)
            await _api.DebugStopAsync(_sessionId);
        await DebugAsync(() => _api.DebugStartAsync(Source, Symbol, Timeframe, FromDate, ToDate, _breakpoints.ToList(),
            _params, InitialBalance, SpreadPoints));
    }

    [RelayCommand] private Task Continue() => StepAsync("continue");
    [RelayCommand] private Task StepInto() => StepAsync("into");
    [RelayCommand] private Task StepOver() => StepAsync("over");
    [RelayCommand] private Task StepOut() => StepAsync("out");

    /// <summary>
    /// These are the mode names that VmDebugger.Resume accepts.
    /// </summary>
    private Task StepAsync(string mode) => InSessionAsync(id => _api.DebugStepAsync(id, mode));

    /// <summary>
    /// The target line is the editor caret, taken from CaretLineProvider.
    /// </summary>
    [RelayCommand]
    private Task RunToCursor() => InSessionAsync(id => _api.DebugRunToAsync(id, CaretLineProvider()));

    [RelayCommand]
    private Task Restart() => InSessionAsync(id => _api.DebugRestartAsync(id));

    [RelayCommand]
    private async Task StopDebug()
    {
        if (_sessionId is null)
            return;
        await _api.DebugStopAsync(_sessionId);
        EndSession("Debug session stopped");
    }

    private Task InSessionAsync(Func<string, Task<DebugState>> call)
    {
        // Without a session, the call is logged as an error and never sent.
        if (_sessionId is null)
        {
            Log("error", "No debug session: start debugging first");
            return Task.CompletedTask;
        }
        return DebugAsync(() => call(_sessionId));
    }

    private async Task DebugAsync(Func<Task<DebugState>> call)
    {
        // Errors from the request or from applying its state are logged rather than thrown.
        try { await ApplyAsync(await call()); }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    private async Task ApplyAsync(DebugState state)
    {
        // The id is taken from every state, which is how the first start sets it.
        _sessionId = state.SessionId;
        foreach (var line in state.Log)
            Console.Add(line);
        // A finished state ends the session, and its log lines are still appended first.
        if (state.Finished)
        {
            EndSession("Debug session finished");
            return;
        }
        IsPaused = true;
        StatusText = $"Paused at line {state.Line}";
        CurrentLineChanged?.Invoke(state.Line);
        RevealLineRequested?.Invoke(state.Line);
        // Iterates over a copy, because watches may be added or removed during the awaits.
        foreach (var w in Watches.ToList())
            await EvaluateAsync(w);
    }

    private void EndSession(string message)
    {
        _sessionId = null;
        IsPaused = false;
        StatusText = message;
        // Null clears the current line marker.
        CurrentLineChanged?.Invoke(null);
    }

    public async Task<(string value, string type)?> HoverEvalAsync(string expr)
    {
        // Hover values are only fetched while a session is paused; otherwise the result is null.
        if (_sessionId is null || !IsPaused)
            return null;
        var r = await _api.DebugEvalAsync(_sessionId, expr, 0);
        return r.Ok ? (r.Value, r.Type) : null;
    }

    [RelayCommand]
    private async Task AddWatch()
    {
        if (string.IsNullOrWhiteSpace(WatchExpression))
            return;
        // Added even when not paused; its value appears at the next pause, when ApplyAsync
        // evaluates all watches.
        var w = new WatchItem(WatchExpression.Trim());
        Watches.Add(w);
        WatchExpression = "";
        try { await EvaluateAsync(w); }
        catch (Exception ex) { Log("error", ex.Message); }
    }

    [RelayCommand]
    private void RemoveWatch(WatchItem item) => Watches.Remove(item);

    private async Task EvaluateAsync(WatchItem w)
    {
        if (_sessionId is null || !IsPaused)
            return;
        var r = await _api.DebugEvalAsync(_sessionId, w.Expression, 0);
        var children = new List<string>();
        // An array's type reads like "double[5]": its elements become the expandable children.
        if (r.Ok && r.Type.EndsWith(']') && int.TryParse(r.Type[(r.Type.LastIndexOf('[') + 1)..^1], out var n))
            for (int i = 0; i < n; i++)
            {
                // One request per element: "double[5]" yields the text "5" between the last '['
                // and the final ']', so a watch on "arr" gets the children "arr[0]" to "arr[4]".
                var e = await _api.DebugEvalAsync(_sessionId, $"{w.Expression}[{i}]", 0);
                children.Add($"[{i}] = {(e.Ok ? e.Value : e.Error)}");
            }
        // A failed evaluation shows its error text, or nothing if there is none, and marks the
        // watch as an error with no type.
        w.Update(r.Ok ? r.Value : r.Error ?? "", r.Ok ? r.Type : "", !r.Ok, children);
    }

    private void Log(string level, string message)
    {
        // Sequence continues from the highest in the console, including lines from backtests and
        // debug states: with 1 to 3 present, the next is 4.
        int seq = Console.Count == 0 ? 1 : Console.Max(l => l.Sequence) + 1;
        Console.Add(new EaLogLine { Time = DateTime.Now, Sequence = seq, Level = level, Message = message });
        if (level == "error")
            StatusText = message;
    }

    /// <summary>One entry of the Problems list: a compile error or warning at its line and column.</summary>
    public sealed class EaCandidateItem
    {
        public EaCandidateItem(int line, int column, string message, string severity)
        {
            Line = line;
            Column = column;
            Summary = $"L{line}:{column}  {message}";
            DisplayResult = severity;
        }

        public int Line { get; }
        public int Column { get; }
        public string ID => Line.ToString();
        public string Summary { get; }
        public string DisplayResult { get; }
        /// <summary>
        /// These items never have details.
        /// </summary>
        public bool HasDetails => false;
        public string[] Details => Array.Empty<string>();
    }
}

/// <summary>A watch expression and its value at the current pause.</summary>
public partial class WatchItem : ObservableObject
{
    public WatchItem(string expression) => Expression = expression;

    public string Expression { get; }
    [ObservableProperty] private string _value = "";
    [ObservableProperty] private string _typeName = "";
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isExpandable;
    [ObservableProperty] private IReadOnlyList<string> _children = Array.Empty<string>();

    public void Update(string value, string type, bool error, IReadOnlyList<string> children)
    {
        Value = value;
        TypeName = type;
        HasError = error;
        Children = children;
        // Expandable exactly when there are children, so non-array values are not expandable.
        IsExpandable = children.Count > 0;
    }
}
