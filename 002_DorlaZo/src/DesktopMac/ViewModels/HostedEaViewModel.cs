/*
 * Lets the user deploy an EA to run server-side on a symbol and timeframe, then manage each hosted
 * instance. Every action goes through ApiService and reports its outcome, or an exception's
 * message, in Status instead of throwing. Refresh, which LoadAsync also runs, reloads both the EA
 * choices and the instance list. Deploy reloads the list after creating, while start and stop swap
 * only the affected row. The journal follows one instance at a time: SelectedInstance, Journal and
 * _journalSince are reset together when another instance's journal opens, and cleared when that
 * instance is removed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// Cloud EA hosting: deploy an EA on a symbol and timeframe to run server-side, then start, stop,
/// read the journal of, or remove each hosted instance.
/// </summary>
public partial class HostedEaViewModel : ObservableObject
{
    private readonly ApiService _api;
    // Sequence of the last journal line shown; the next fetch asks only for newer lines.
    private int _journalSince;

    [ObservableProperty] private string _status = "";
    [ObservableProperty] private EaDto? _selectedEa;
    [ObservableProperty] private string _symbol = "EURUSD";
    [ObservableProperty] private string _timeframe = "H1";
    [ObservableProperty] private HostedEaDto? _selectedInstance;

    public string[] Timeframes { get; } = { "M1", "M5", "M15", "M30", "H1", "H4", "D1" };
    public ObservableCollection<EaDto> EaOptions { get; } = new();
    public ObservableCollection<HostedEaDto> Instances { get; } = new();
    public ObservableCollection<string> Journal { get; } = new();

    public HostedEaViewModel(ApiService api) => _api = api;

    public Task LoadAsync() => Refresh();

    [RelayCommand]
    private async Task Refresh()
    {
        try
        {
            // Both lists are fetched before anything is cleared, so a failed call leaves the
            // current options and instances as they were.
            var eas = await _api.GetEasAsync();
            var hosted = await _api.GetHostedEasAsync();
            int? selectedEa = SelectedEa?.Id;
            EaOptions.Clear();
            foreach (var ea in eas) EaOptions.Add(ea);
            // Keeps the user's EA choice across a refresh when its Id is still offered; otherwise
            // the first EA is picked, or null when the server lists none.
            SelectedEa = EaOptions.FirstOrDefault(e => e.Id == selectedEa) ?? EaOptions.FirstOrDefault();
            Reload(hosted);
            Status = $"{Instances.Count} hosted instance(s)";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Deploy()
    {
        if (SelectedEa is null || string.IsNullOrWhiteSpace(Symbol))
        {
            Status = "Choose an EA and a symbol to deploy.";
            return;
        }
        try
        {
            var created = await _api.CreateHostedEaAsync(new CreateHostedEaRequest
            {
                EaId = SelectedEa.Id, Symbol = Symbol.Trim().ToUpperInvariant(), Timeframe = Timeframe
            });
            Status = $"Deployed {created?.EaName} on {created?.Chart}";
            // The whole list is fetched again, so the new instance appears with the server's own
            // values.
            Reload(await _api.GetHostedEasAsync());
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Resume(HostedEaDto? h)
    {
        if (h is null) return;
        // The server's returned instance replaces the old row; the status message is set even when
        // no row changed.
        try { Replace(h, await _api.StartHostedEaAsync(h.Id)); Status = $"{h.EaName} started"; }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Pause(HostedEaDto? h)
    {
        if (h is null) return;
        try { Replace(h, await _api.StopHostedEaAsync(h.Id)); Status = $"{h.EaName} stopped"; }
        catch (Exception ex) { Status = ex.Message; }
    }

    // Named JournalAsync so the command is JournalCommand next to the Journal lines.
    [RelayCommand]
    private async Task JournalAsync(HostedEaDto? h)
    {
        if (h is null) return;
        // Opening another instance's journal starts from sequence 0 with an empty list; asking
        // again for the same instance appends only newer lines.
        if (SelectedInstance?.Id != h.Id)
        {
            SelectedInstance = h;
            Journal.Clear();
            _journalSince = 0;
        }
        try
        {
            var lines = await _api.GetHostedEaLogsAsync(h.Id, _journalSince);
            foreach (var l in lines) Journal.Add($"{l.Time:HH:mm:ss}  {l.Level,-5}  {l.Message}");
            // After a batch ending at sequence 42, the next request passes 42. An empty batch
            // leaves the position unchanged.
            if (lines.Length > 0) _journalSince = lines[^1].Sequence;
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Remove(HostedEaDto? h)
    {
        if (h is null) return;
        try
        {
            // The row is dropped only after the server call succeeds, so a failed removal keeps it
            // listed.
            await _api.RemoveHostedEaAsync(h.Id);
            Instances.Remove(h);
            // The journal is cleared only when it belonged to the removed instance.
            if (SelectedInstance?.Id == h.Id) { SelectedInstance = null; Journal.Clear(); }
            Status = $"{h.EaName} removed";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    /// <summary>
    /// Clears and refills the existing collection rather than replacing it, so bindings to
    /// Instances keep working.
    /// </summary>
    private void Reload(HostedEaDto[] hosted)
    {
        Instances.Clear();
        foreach (var h in hosted) Instances.Add(h);
    }

    // The DTO rows are plain records, so a changed instance replaces its row.
    private void Replace(HostedEaDto old, HostedEaDto? updated)
    {
        int i = Instances.IndexOf(old);
        // Nothing changes when the server returned null or the old row is no longer listed, for
        // example after a reload in between.
        if (updated != null && i >= 0) Instances[i] = updated;
    }
}
