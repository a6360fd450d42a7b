/*
 * Hosts an MQL source editor bound to an EaStudioViewModel and keeps the two in sync. The
 * constructor builds the view model, list templates, highlighting and plot style. OnOpened then
 * wires editor and view-model events both ways, and the _applying flag stops text the window
 * writes itself from echoing back as an edit. Most view-model events are marshalled onto the UI
 * thread with Dispatcher.UIThread.Post. The debugger margin, renderers, completion and
 * signature-help windows are created lazily and their fields reset to null when they close, so at
 * most one of each is live.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using DorlaZo.DesktopMac.ViewModels;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.Shared;
using ScottPlot.Avalonia;

namespace DorlaZo.DesktopMac.Views;

public partial class EaStudioWindow : Window
{
    /// <summary>
    /// Resolved in the constructor and used only in OnOpened to fetch the symbol list.
    /// </summary>
    private readonly ApiService _api;
    /// <summary>
    /// Stays null until OnOpened runs, which is why every handler and helper checks it before use.
    /// </summary>
    private EaStudioViewModel? _vm;
    /// <summary>
    /// True only while the window assigns Editor.Text itself, so the TextChanged handler skips
    /// notifying the view model and clearing squiggles for that assignment.
    /// </summary>
    private bool _applying;

    // Debugger UI: gutter margin + current-line band + error squiggles.
    private BreakpointMargin? _bpMargin;
    /// <summary>
    /// Both renderers are created in OnOpened; after changing them the code invalidates the
    /// Selection layer so they redraw.
    /// </summary>
    private CurrentLineRenderer? _lineRenderer;
    private ErrorSquiggleRenderer? _squiggles;
    /// <summary>
    /// Last line reported by CurrentLineChanged; the breakpoint margin reads it through a lambda
    /// rather than a copied value.
    /// </summary>
    private int? _currentLine;

    // Hover tooltip.
    private Popup? _hoverPopup;
    private TextBlock? _hoverText;
    // Counts hovers and hides, so an evaluation that returns after either shows nothing.
    private int _hoverSeq;

    // Intellisense: completion / signature-help windows.
    private AvaloniaEdit.CodeCompletion.CompletionWindow? _completionWindow;
    /// <summary>
    /// The insight window and its provider are set and cleared together, so ShowSignatureHelp can
    /// reuse both when the caret stays in the same call.
    /// </summary>
    private AvaloniaEdit.CodeCompletion.OverloadInsightWindow? _insightWindow;
    private Mql4OverloadProvider? _overloadProvider;

    /// <summary>
    /// The view model exists from construction, but its events are only subscribed in OnOpened, so
    /// nothing it raises before the window opens reaches the editor.
    /// </summary>
    public EaStudioWindow()
    {
        InitializeComponent();
        DataContext = new EaStudioViewModel(App.Services.GetRequiredService<EaStudioApi>());
        _api = App.Services.GetRequiredService<ApiService>();
        ConsoleList.ItemTemplate = ConsoleLineTemplate;
        ProblemsList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildMessageEntry());
        // Clicking a problem asks the view model to select it; selections made before OnOpened are
        // ignored because _vm is still null.
        ProblemsList.SelectionChanged += (_, _) =>
        {
            if (ProblemsList.SelectedItem is EaStudioViewModel.EaCandidateItem p)
                _vm?.SelectItemCommand.Execute(p);
        };
        WatchList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildWatchItem());
        SymbolList.ItemTemplate = CreateSymbolItemTemplate();
        LoadHighlighting();
        StylePlot();
        // Everything that needs the editor's TextArea, the view model's events or the storage
        // provider is deferred to the Opened event.
        Opened += OnOpened;
    }

    // Load our MQL-specific xshd from the embedded resources and assign it.
    private void LoadHighlighting()
    {
        // A missing resource leaves the stream null and a malformed file is swallowed by the
        // catch; either way the editor just shows plain text.
        try
        {
            using var stream = typeof(EaStudioWindow).Assembly
                .GetManifestResourceStream("DorlaZo.DesktopMac.Resources.Mql4.xshd");
            if (stream is not null)
            {
                using var reader = System.Xml.XmlReader.Create(stream);
                Editor.SyntaxHighlighting =
                    AvaloniaEdit.Highlighting.Xshd.HighlightingLoader.Load(reader,
                        AvaloniaEdit.Highlighting.HighlightingManager.Instance);
            }
        }
        catch { /* no highlighting if load fails */ }
    }

    private async void OnOpened(object? sender, System.EventArgs e)
    {
        _vm = DataContext as EaStudioViewModel;
        if (_vm is null)
            return;

        // Seeds the editor from the view model without triggering OnEditorTextChanged on the text
        // it just read.
        _applying = true;
        Editor.Text = _vm.Source;
        _applying = false;

        // User edits flow to the view model, drop now-misaligned squiggles and hide any hover
        // tooltip.
        Editor.TextChanged += (_, _) =>
        {
            if (_applying)
                return;
            _vm.OnEditorTextChanged(Editor.Text);
            // Buffer changed: stale squiggles no longer line up — clear until the next compile.
            if (_squiggles is not null && _squiggles.Errors.Count > 0)
            {
                _squiggles.Errors = System.Array.Empty<(int, int)>();
                Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
            }
            HideHover();
        };
        // Loading a file replaces the text under the _applying guard, so the view model is not
        // told about text it supplied.
        _vm.LoadSourceRequested += text =>
        {
            _applying = true;
            Editor.Text = text;
            _applying = false;
        };
        // Formatting replaces the whole document without the _applying guard, so TextChanged fires
        // and the view model receives the formatted text and existing squiggles are cleared.
        _vm.FormatRequested += formatted =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                var doc = Editor.Document;
                doc.Replace(0, doc.TextLength, formatted);
            });
        _vm.RevealLineRequested += line =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (line < 1)
                    return;
                Editor.ScrollToLine(line);
                int lineCount = Editor.Document.LineCount;
                Editor.TextArea.Caret.Line = System.Math.Min(line, lineCount);
                Editor.TextArea.Caret.BringCaretToView();
            });

        // Stores the paused line, then repaints both the margin and the background layer so the
        // highlight band moves.
        _vm.CurrentLineChanged += line =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _currentLine = line;
                if (_lineRenderer is not null)
                    _lineRenderer.Line = line;
                _bpMargin?.InvalidateVisual();
                Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
            });
        _vm.BreakpointsChanged += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _bpMargin?.InvalidateVisual());
        // Lets the view model read the caret line on demand instead of tracking caret events
        // itself.
        _vm.CaretLineProvider = () => Editor.TextArea.Caret.Line;

        // The margin gets getters and callbacks, not snapshots, so it always sees the current
        // breakpoints and paused line; with no view model it sees an empty list.
        _bpMargin = new BreakpointMargin(
            () => _vm?.Breakpoints ?? Enumerable.Empty<Breakpoint>(),
            () => _currentLine,
            line => _vm?.ToggleBreakpoint(line),
            line => EditBreakpointCondition(line));
        // Index 0 places the breakpoint gutter left of any margins the editor already has.
        Editor.TextArea.LeftMargins.Insert(0, _bpMargin);

        _lineRenderer = new CurrentLineRenderer();
        Editor.TextArea.TextView.BackgroundRenderers.Add(_lineRenderer);
        _squiggles = new ErrorSquiggleRenderer();
        Editor.TextArea.TextView.BackgroundRenderers.Add(_squiggles);

        // Any change to the problem list rebuilds the squiggles on the UI thread.
        _vm.Problems.CollectionChanged += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateSquiggles);

        // Hover tooltip: values from the engine while paused, docs otherwise.
        var tv = Editor.TextArea.TextView;
        // Hover shows a tooltip; leaving the spot or moving the caret hides it.
        tv.PointerHover += OnEditorPointerHover;
        tv.PointerHoverStopped += (_, _) => HideHover();
        Editor.TextArea.Caret.PositionChanged += (_, _) => HideHover();

        // Intellisense: completion + signature-help.
        Editor.TextArea.TextEntered += OnEditorTextEntered;
        Editor.TextArea.TextEntering += OnEditorTextEntering;
        // Tunnel routing lets this handler see Ctrl/Cmd+Space before the editor handles the key.
        Editor.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, OnEditorKeyDown,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);

        // Returns false when the user cancels the dialog, true after the bytes are written to the
        // chosen .ea4 file.
        _vm.SaveFileRequested = async (suggested, bytes) =>
        {
            var picker = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                SuggestedFileName = suggested,
                DefaultExtension = "ea4",
                FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Compiled EA") { Patterns = new[] { "*.ea4" } } }
            });
            if (picker is null)
                return false;
            await using var s = await picker.OpenWriteAsync();
            await s.WriteAsync(bytes);
            return true;
        };

        // Returns null on cancel; otherwise the file name and its full contents read into memory.
        _vm.OpenFileRequested = async () =>
        {
            var picker = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Compiled EA") { Patterns = new[] { "*.ea4" } } }
            });
            var f = picker?.FirstOrDefault();
            if (f is null)
                return null;
            await using var rs = await f.OpenReadAsync();
            using var ms = new System.IO.MemoryStream();
            await rs.CopyToAsync(ms);
            return (f.Name, ms.ToArray());
        };

        // Pickers start from the view model's dates; a cleared picker leaves the view model's
        // previous date unchanged.
        FromPicker.SelectedDate = _vm.FromDate;
        ToPicker.SelectedDate = _vm.ToDate;
        FromPicker.SelectedDateChanged += (_, _) => { if (FromPicker.SelectedDate is { } d) _vm.FromDate = d; };
        ToPicker.SelectedDateChanged += (_, _) => { if (ToPicker.SelectedDate is { } d) _vm.ToDate = d; };

        // A new backtest result redraws the equity curve.
        _vm.ResultUpdated += () => Avalonia.Threading.Dispatcher.UIThread.Post(RenderEquity);
        // If the window has no top level or clipboard, the copy request is silently dropped.
        _vm.CopyToClipboardRequested += text =>
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                var cb = (Avalonia.Controls.TopLevel.GetTopLevel(this))?.Clipboard;
                if (cb is not null)
                    await cb.SetTextAsync(text);
            });
        // Keeps the console scrolled to the newest line after each change.
        _vm.Console.CollectionChanged += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ConsoleScroll.ScrollToEnd());

        // A failed or empty symbol fetch keeps whatever symbol list the view model already holds.
        try
        {
            var symbols = (await _api.GetSymbolsAsync()).Select(s => s.Name).OrderBy(x => x).ToArray();
            if (symbols.Length > 0)
                _vm.SetSymbols(symbols);
        }
        catch { /* keep typed list */ }
        // EAs are loaded only after the symbol fetch has finished or failed.
        await _vm.LoadEasCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Only an EaDto selected in a ListBox is forwarded; any other sender or item type is ignored.
    /// </summary>
    private void OnEaSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_vm is null)
            return;
        if (sender is ListBox lb && lb.SelectedItem is EaDto ea)
            _vm.SelectEaCommand.Execute(ea);
    }

    private void StylePlot()
    {
        var ap = this.FindControl<AvaPlot>("EquityPlot");
        if (ap is null)
            return;
        var plot = ap.Plot;
        plot.FigureBackground.Color = ScottPlot.Color.FromHex("#0D1B2A");
        plot.DataBackground.Color = ScottPlot.Color.FromHex("#0A0F1E");
        plot.Axes.Color(ScottPlot.Color.FromHex("#1E3A5F"));
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#16213E");
        // Clearing the user-action responses leaves the plot without its mouse and keyboard
        // interactions.
        ap.UserInputProcessor.UserActionResponses.Clear();
    }

    private void RenderEquity()
    {
        if (_vm is null)
            return;
        var ap = this.FindControl<AvaPlot>("EquityPlot");
        if (ap is null)
            return;
        var plot = ap.Plot;
        plot.Clear();
        var ys = _vm.EquityValues;
        // With fewer than two points the plot is left cleared. X values are point indices; the
        // line is green when the last value is at least the first, so [100, 95, 110] draws green
        // and [100, 120, 90] red.
        if (ys.Length >= 2)
        {
            var xs = System.Linq.Enumerable.Range(0, ys.Length).Select(i => (double)i).ToArray();
            var line = plot.Add.Scatter(xs, ys);
            line.Color = ScottPlot.Color.FromHex(ys[^1] >= ys[0] ? "#22C55E" : "#EF4444");
            line.LineWidth = 2;
            line.MarkerSize = 0;
        }
        plot.Axes.AutoScale();
        ap.Refresh();
    }

    // Red squiggles under the lines the parser/compiler flagged.
    private void UpdateSquiggles()
    {
        if (_vm is null || _squiggles is null)
            return;
        // Each problem contributes its line and column pair; the whole list is replaced each time.
        _squiggles.Errors = _vm.Problems.Select(p => (p.Line, p.Column)).ToList();
        Editor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
    }

    // Inline condition editor — short modal with a text input on one line.
    private async void EditBreakpointCondition(int line)
    {
        if (_vm is null)
            return;
        // PromptAsync returns null on cancel or close, which leaves the breakpoint unchanged.
        // Clear or a blank entry stores no condition; other input is trimmed, so "  x > 3 "
        // becomes "x > 3".
        var bp = _vm.Breakpoints.FirstOrDefault(b => b.Line == line);
        var input = await PromptAsync(
            "Breakpoint condition",
            $"Break on line {line} only when this expression is true.\nLeave blank for an unconditional breakpoint.",
            bp?.Condition ?? "");
        if (input is null)
            return;
        _vm.SetBreakpointCondition(line, string.IsNullOrWhiteSpace(input) ? null : input.Trim());
    }

    /// <summary>
    /// Builds a small modal with a text box and Clear, Cancel and OK buttons, returning a task that
    /// completes with the chosen text rather than awaiting ShowDialog.
    /// </summary>
    private Task<string?> PromptAsync(string title, string message, string initial)
    {
        var tcs = new TaskCompletionSource<string?>();
        var box = new TextBox { Text = initial, Watermark = "expression", Margin = new Avalonia.Thickness(0, 8, 0, 8) };
        var ok = new Button { Content = "OK", Classes = { "primary" } };
        var clear = new Button { Content = "Clear" };
        var cancel = new Button { Content = "Cancel" };
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 6 };
        actions.Children.Add(clear);
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(14) };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#E2E8F0")), FontSize = 12 });
        panel.Children.Add(box);
        panel.Children.Add(actions);

        var dlg = new Window
        {
            Title = title,
            Width = 400,
            SizeToContent = Avalonia.Controls.SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#0D1B2A")),
            Content = panel
        };
        // TrySetResult keeps the first answer; the Closed handler that fires from dlg.Close() then
        // cannot overwrite it.
        ok.Click += (_, _) => { tcs.TrySetResult(box.Text); dlg.Close(); };
        clear.Click += (_, _) => { tcs.TrySetResult(""); dlg.Close(); };
        cancel.Click += (_, _) => { tcs.TrySetResult(null); dlg.Close(); };
        box.KeyDown += (_, ev) =>
        {
            if (ev.Key == Avalonia.Input.Key.Enter)
            {
                tcs.TrySetResult(box.Text);
                dlg.Close();
            }
        };
        // Closing by other means, such as the title bar, completes the task with null, same as
        // Cancel.
        dlg.Closed += (_, _) => tcs.TrySetResult(null);
        dlg.Opened += (_, _) => box.Focus();
        dlg.ShowDialog(this);
        return tcs.Task;
    }

    private void OnEditorKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Either Control or Meta with Space forces the completion list even when no word is being
        // typed.
        if (e.Key == Avalonia.Input.Key.Space && (e.KeyModifiers & (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Meta)) != 0)
        {
            ShowCompletion(true);
            e.Handled = true;
        }
    }

    private void OnEditorTextEntered(object? sender, Avalonia.Input.TextInputEventArgs e)
    {
        var text = e.Text;
        if (string.IsNullOrEmpty(text))
            return;
        // Only the first character of the entered text decides the action: identifier starts open
        // completion, '(' or ',' refresh signature help, ')' closes it.
        char c = text[0];
        if (char.IsLetter(c) || c == '_')
        {
            ShowCompletion(false);
        }
        else if (c == '(' || c == ',')
        {
            ShowSignatureHelp();
        }
        else if (c == ')')
        {
            _insightWindow?.Hide();
            _insightWindow = null;
            _overloadProvider = null;
        }
    }

    private void OnEditorTextEntering(object? sender, Avalonia.Input.TextInputEventArgs e)
    {
        if (_completionWindow is null || string.IsNullOrEmpty(e.Text))
            return;
        char c = e.Text[0];
        // Typing a non-identifier character, such as '(' or ';', commits the selected completion
        // item before that character is inserted.
        if (!char.IsLetterOrDigit(c) && c != '_')
            _completionWindow.CompletionList.RequestInsertion(e);
    }

    private void ShowCompletion(bool force)
    {
        // Does nothing while a completion window is already open.
        if (_completionWindow is not null)
            return;
        if (_vm is null)
            return;
        var doc = Editor.Document;
        int caret = Editor.TextArea.Caret.Offset;
        int wordStart = caret;
        // Walks back over identifier characters to find the word being typed; with the caret after
        // "Ord" the window covers those three characters so the list filters on them.
        while (wordStart > 0 && IsIdentPart(doc.GetCharAt(wordStart - 1)))
            wordStart--;
        // Unforced requests need at least one identifier character before the caret.
        if (!force && wordStart == caret)
            return;

        var win = new AvaloniaEdit.CodeCompletion.CompletionWindow(Editor.TextArea)
        {
            CloseAutomatically = true,
            CloseWhenCaretAtBeginning = true,
        };
        win.CompletionList.IsFiltering = true;
        win.StartOffset = wordStart;
        win.EndOffset = caret;
        // Items are built from the entire document text, and ShowSignatureHelp is passed in as a
        // callback for the built items.
        foreach (var item in Mql4Intellisense.BuildCompletionData(doc.Text, ShowSignatureHelp))
            win.CompletionList.CompletionData.Add(item);
        // An empty item list means the window is discarded without ever being shown.
        if (win.CompletionList.CompletionData.Count == 0)
            return;

        StyleCompletionWindow(win);
        // Clearing the field on close lets the next request open a fresh window.
        win.Closed += (_, _) => _completionWindow = null;
        _completionWindow = win;
        win.Show();
    }

    private void ShowSignatureHelp()
    {
        if (_vm is null)
            return;
        var doc = Editor.Document;
        // Finds the function call around the caret and which argument it is in; outside a call, an
        // unknown function or a signature with no parameters closes any open help.
        var enclosing = Mql4Intellisense.FindEnclosingCall(doc.Text, Editor.TextArea.Caret.Offset);
        if (enclosing is null)
        {
            CloseSignatureHelp();
            return;
        }
        var (function, paramIndex) = enclosing.Value;
        var sig = Mql4Intellisense.LookupSignature(function);
        if (sig is null)
        {
            CloseSignatureHelp();
            return;
        }
        var parsed = Mql4Intellisense.ParseSignature(sig);
        if (parsed is null || parsed.Params.Count == 0)
        {
            CloseSignatureHelp();
            return;
        }
        // Still inside the same function's call: only the highlighted parameter moves, avoiding a
        // flicker of closing and reopening the window.
        if (_insightWindow is not null && _overloadProvider is not null && _overloadProvider.FunctionName == function)
        {
            _overloadProvider.SetActive(paramIndex);
            return;
        }
        CloseSignatureHelp();
        // A description is optional; the provider is created without one when the function has
        // none.
        string? description = Mql4Intellisense.Descriptions.TryGetValue(function, out var desc) ? desc : null;
        _overloadProvider = new Mql4OverloadProvider(function, parsed, paramIndex, description);
        var win = new AvaloniaEdit.CodeCompletion.OverloadInsightWindow(Editor.TextArea)
        {
            Provider = _overloadProvider
        };
        // Reset both fields when the window closes so a later call builds a new provider.
        win.Closed += (_, _) =>
        {
            _insightWindow = null;
            _overloadProvider = null;
        };
        _insightWindow = win;
        win.Show();
    }

    private void CloseSignatureHelp()
    {
        _insightWindow?.Hide();
        _insightWindow = null;
        _overloadProvider = null;
    }

    // Dark theming for the completion list.
    private static void StyleCompletionWindow(AvaloniaEdit.CodeCompletion.CompletionWindow w)
    {
        // Any exception while reaching the list box is ignored and the window keeps its default
        // look.
        try
        {
            var listBox = w.CompletionList.ListBox;
            if (listBox is not null)
            {
                listBox.Background = new SolidColorBrush(Color.Parse("#0A0F1E"));
                listBox.Foreground = new SolidColorBrush(Color.Parse("#E2E8F0"));
            }
        }
        catch { /* styling is best-effort */ }
    }

    // Hover tooltip: while paused, the value of the symbol under the pointer from the engine; otherwise its docs.
    private async void OnEditorPointerHover(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Without a view model, any hover only hides the tooltip.
        if (_vm is null)
        {
            HideHover();
            return;
        }
        try
        {
            var tv = Editor.TextArea.TextView;
            // Adding the scroll offset turns the pointer's viewport position into a document
            // position; null means the pointer is not over text.
            var pos = tv.GetPosition(e.GetPosition(tv) + tv.ScrollOffset);
            if (pos is null)
            {
                HideHover();
                return;
            }
            var doc = Editor.Document;
            int offset = doc.GetOffset(pos.Value.Line, pos.Value.Column);
            string word = WordAt(doc, offset);
            if (string.IsNullOrEmpty(word))
            {
                HideHover();
                return;
            }
            // While paused the view model evaluates the word; otherwise static documentation is
            // looked up.
            if (_vm.IsPaused)
            {
                // The sequence number is taken before the await, so a result arriving after a
                // newer hover is discarded.
                int seq = ++_hoverSeq;
                var val = await _vm.HoverEvalAsync(word);
                if (seq != _hoverSeq) return;
                if (val is null)
                {
                    HideHover();
                    return;
                }
                // Shows the name, value and type, for example "x = 5  (int)".
                ShowHover($"{word} = {val.Value.value}  ({val.Value.type})");
            }
            else
            {
                // Words with no documentation hide the tooltip instead of showing an empty one.
                var hoverDoc = Mql4Intellisense.HoverDoc(word);
                if (hoverDoc is null)
                {
                    HideHover();
                    return;
                }
                ShowHover(hoverDoc);
            }
        }
        catch { HideHover(); }
    }
}
