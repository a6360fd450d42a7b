/*
 * Drives the copy trading window through ApiService. LoadAsync fills the top traders, the user's
 * subscriptions, the leader profile and both fee lists in turn, and each command method changes
 * one of these and reloads it. Every API call is wrapped so that a failure becomes a "⚠" status
 * instead of an exception. IsSaving marks the subscribe and profile save calls while they run.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// Copy trading from both sides: copy top traders at a lot multiplier and stop copying them, keep
/// our own leader profile, and see the performance fees we pay and earn. The window binds its
/// buttons to the public methods by name.
/// </summary>
public partial class CopyTradingViewModel : ObservableObject
{
    private readonly ApiService _api;

    [ObservableProperty] private TopTraderDto? _selectedTrader;
    [ObservableProperty] private double _multiplier = 1.0;
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _traderDescription = "";
    [ObservableProperty] private double _commissionPercent;
    [ObservableProperty] private bool _listedPublicly = true;
    [ObservableProperty] private bool _isRegistered;
    [ObservableProperty] private bool _isSaving;
    /// <summary>Failures start with "⚠", which Converters.StatusBrush shows in the sell colour.</summary>
    [ObservableProperty] private string _status = "";

    public ObservableCollection<TopTraderDto> Traders { get; } = new();
    public ObservableCollection<CopySubscriptionDto> Subscriptions { get; } = new();
    public ObservableCollection<CopyFeeFollowerRowDto> PerformanceFees { get; } = new();
    public ObservableCollection<CopyFeeLeaderRowDto> FollowerFees { get; } = new();

    public CopyTradingViewModel(ApiService api) => _api = api;

    public async Task LoadAsync()
    {
        try
        {
            // Each list is cleared only after its fetch returns, so a failed call keeps the
            // previous rows. The first failure skips the remaining loads and the summary status.
            var traders = await _api.GetTopTradersAsync();
            Traders.Clear();
            foreach (var t in traders) Traders.Add(t);
            await LoadSubscriptionsAsync();
            await LoadProfileAsync();
            await LoadFeesAsync();
            Status = $"{Traders.Count} trader(s), copying {Subscriptions.Count}";
        }
        catch (Exception ex) { Status = "⚠ " + ex.Message; }
    }

    /// <summary>
    /// Steps arrive as invariant-culture text such as "0.1" or "-0.1". The sum is rounded to two
    /// places and never goes below 0.1, so 0.15 plus "-0.1" gives 0.1.
    /// </summary>
    public void AdjustMultiplier(string step) =>
        Multiplier = Math.Max(0.1, Math.Round(Multiplier + double.Parse(step, CultureInfo.InvariantCulture), 2));

    public async Task Subscribe()
    {
        if (SelectedTrader is null) { Status = "⚠ Select a leader to copy."; return; }
        // Multiplier is a bindable property that can be set without the step method, so the check
        // is made again here.
        if (Multiplier <= 0) { Status = "⚠ The lot multiplier must be above 0."; return; }
        IsSaving = true;
        try
        {
            await _api.SubscribeCopyAsync(SelectedTrader.login, Multiplier);
            await LoadSubscriptionsAsync();
            Status = $"Copying {SelectedTrader.displayName} at × {Multiplier:F2}";
        }
        catch (Exception ex) { Status = "⚠ " + ex.Message; }
        finally { IsSaving = false; }
    }

    public async Task Unsubscribe(int subscriptionId)
    {
        try
        {
            await _api.UnsubscribeCopyAsync(subscriptionId);
            await LoadSubscriptionsAsync();
            Status = "Stopped copying";
        }
        catch (Exception ex) { Status = "⚠ " + ex.Message; }
    }

    // The label allows a commission from 0 to 50 %.
    public void AdjustThreshold(string step) =>
        CommissionPercent = Math.Clamp(Math.Round(CommissionPercent + double.Parse(step, CultureInfo.InvariantCulture), 2), 0, 50);

    public async Task SaveProfile()
    {
        IsSaving = true;
        try
        {
            var p = await _api.BecomeLeaderAsync(new BecomeLeaderRequest
            {
                DisplayName = DisplayName, Description = TraderDescription,
                CommissionPercent = CommissionPercent, ListedPublicly = ListedPublicly
            });
            // The profile returned by the save replaces the form fields, so they show what was
            // stored.
            Show(p);
            Status = "Trader profile saved";
        }
        catch (Exception ex) { Status = "⚠ " + ex.Message; }
        finally { IsSaving = false; }
    }

    public async Task UnregisterTrader()
    {
        try
        {
            await _api.StopBeingLeaderAsync();
            // Only the flag changes; the form keeps the last profile values.
            IsRegistered = false;
            Status = "You are no longer a trader";
        }
        catch (Exception ex) { Status = "⚠ " + ex.Message; }
    }

    public async Task RefreshFees()
    {
        try
        {
            await LoadFeesAsync();
            Status = $"{PerformanceFees.Count} fee row(s) as investor, {FollowerFees.Count} as trader";
        }
        catch (Exception ex) { Status = "⚠ " + ex.Message; }
    }

    private async Task LoadSubscriptionsAsync()
    {
        var subs = await _api.GetCopySubscriptionsAsync();
        Subscriptions.Clear();
        foreach (var s in subs) Subscriptions.Add(s);
    }

    private async Task LoadProfileAsync() => Show(await _api.GetMyLeaderProfileAsync());

    private void Show(LeaderProfileDto? p)
    {
        // True only for a non-null registered profile; an unregistered one leaves the form fields
        // as they were.
        IsRegistered = p?.IsRegistered == true;
        if (p is null || !IsRegistered) return;
        DisplayName = p.DisplayName;
        TraderDescription = p.Description;
        CommissionPercent = p.CommissionPercent;
        ListedPublicly = p.ListedPublicly;
    }

    private async Task LoadFeesAsync()
    {
        // Both fetches finish before either list is cleared, so a failure in the second leaves
        // both lists unchanged. PerformanceFees receives the rows paid as a follower and
        // FollowerFees those earned as a leader.
        var paid = await _api.GetCopyFeesAsFollowerAsync();
        var earned = await _api.GetCopyFeesAsLeaderAsync();
        PerformanceFees.Clear();
        foreach (var f in paid) PerformanceFees.Add(f);
        FollowerFees.Clear();
        foreach (var f in earned) FollowerFees.Add(f);
    }
}
