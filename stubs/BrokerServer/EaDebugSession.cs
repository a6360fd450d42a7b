// Part of the stand-in for the broker's backend: an EA Studio debugger session.
using DorlaZo.Desktop.Models;
using DorlaZo.Mql4Runtime;

namespace BrokerServer;

/// <summary>
/// A debugger session: the EA runs over the bars like a backtest with a VmDebugger attached, and
/// every call returns once the Vm has paused again or the run has ended.
/// </summary>
public sealed class EaDebugSession
{
    private readonly Func<EaTester> _newTester;
    private volatile TaskCompletionSource _paused = new();
    private Task _run = Task.CompletedTask;
    private int _logSent;

    public string Id { get; } = Guid.NewGuid().ToString("N");
    public long Login { get; }
    /// <summary>Source line → condition; kept across restarts.</summary>
    public Dictionary<int, string?> Breakpoints { get; } = new();
    public EaTester Tester { get; private set; } = null!;
    public VmDebugger Debugger { get; private set; } = null!;
    public bool Finished => _run.IsCompleted;

    public EaDebugSession(long login, Func<EaTester> newTester)
    {
        Login = login;
        _newTester = newTester;
    }

    public Task StartAsync()
    {
        Tester = _newTester();
        Debugger = new VmDebugger();
        foreach (var (line, cond) in Breakpoints) Debugger.Breakpoints[line] = cond;
        Debugger.Paused += () => _paused.TrySetResult();
        Tester.Vm.Debugger = Debugger;
        _paused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var tester = Tester;
        _logSent = 0;
        _run = Task.Run(async () =>
        {
            try { await tester.RunAsync(); }
            catch (OperationCanceledException) { }
        });
        return WaitAsync();
    }

    /// <summary>"into", "over", "out" or "continue"; the Vm refuses any other mode with an ArgumentException.</summary>
    public Task StepAsync(string mode) => ResumeAsync(() => Debugger.Resume(mode));

    public Task RunToAsync(int line) => ResumeAsync(() => Debugger.RunTo(line));

    /// <summary>The console lines printed since the previous call.</summary>
    public List<EaLogLine> NewLog()
    {
        var lines = Tester.Log.Skip(_logSent).ToList();
        _logSent += lines.Count;
        return lines;
    }

    public void SetBreakpoints(IEnumerable<(int Line, string? Condition)> breakpoints)
    {
        Breakpoints.Clear();
        foreach (var (line, cond) in breakpoints) Breakpoints[line] = string.IsNullOrWhiteSpace(cond) ? null : cond;
        lock (Debugger.Breakpoints)
        {
            Debugger.Breakpoints.Clear();
            foreach (var (line, cond) in Breakpoints) Debugger.Breakpoints[line] = cond;
        }
    }

    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    public async Task StopAsync()
    {
        if (!Finished) Debugger.Stop();
        await _run;
    }

    private Task ResumeAsync(Action resume)
    {
        if (Finished) return Task.CompletedTask;
        var before = _paused;
        // Armed before resuming: the next pause may come at once on the Vm's task.
        _paused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try { resume(); }
        catch { _paused = before; throw; }
        return WaitAsync();
    }

    private Task WaitAsync() => Task.WhenAny(_paused.Task, _run);
}
