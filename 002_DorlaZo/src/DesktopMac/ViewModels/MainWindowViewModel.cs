/*
 * Holds the view-model pieces of a desktop trading window. They cover a watchlist quote row that
 * stores bid/ask ticks and briefly flags their direction, and a static store that reads and writes
 * watchlist symbol names as JSON under the user's home folder. There are also plain row types for
 * news and for a category/symbol navigator, and a modify-order dialog model. The dialog model
 * seeds its editable fields from an Order, sends the change through TradeRequest.SendAsync and
 * SignalRService, and raises Closed on success or cancel, while a failure keeps the dialog open
 * with its message shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using ScottPlot;
using ScottPlot.Avalonia;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// One row of the trader's watchlist.
/// </summary>
public partial class QuoteRow : ObservableObject
{
    [ObservableProperty] private string _symbol = "";
    [ObservableProperty] private double _bid;
    [ObservableProperty] private double _ask;
    [ObservableProperty] private double _spread;
    [ObservableProperty] private int _digits = 5;

    /// <summary>Per-field flash state — 1 up, -1 down, 0 idle.</summary>
    [ObservableProperty] private int _bidFlash;
    [ObservableProperty] private int _askFlash;

    /// <summary>
    /// Flash direction comes from comparing each new price with the stored one before it is
    /// overwritten, e.g. bid 1.10000 then 1.10005 sets BidFlash to 1. An equal price leaves the
    /// flag as it was.
    /// </summary>
    public void ApplyTick(double newBid, double newAsk, int digits, double spreadPoints)
    {
        double prevBid = Bid, prevAsk = Ask;
        Bid = newBid; Ask = newAsk; Digits = digits; Spread = spreadPoints;

        // Bid starts at 0, so the first tick for a row only fills in prices and never flashes.
        if (prevBid > 0)
        {
            if (newBid > prevBid) BidFlash = 1;
            else if (newBid < prevBid) BidFlash = -1;
        }
        if (prevAsk > 0)
        {
            if (newAsk > prevAsk) AskFlash = 1;
            else if (newAsk < prevAsk) AskFlash = -1;
        }

        // Reset after 380 ms — long enough to read the flash, short enough that back-to-back
        // ticks still produce visible pulses.
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await Task.Delay(380);
            BidFlash = 0;
            AskFlash = 0;
        });
    }
}

/// <summary>
/// User-saved watchlist of symbol names, persisted to
/// <c>~/.dorlazo/watchlist.json</c>. Returns null when nothing's
/// been saved yet so the caller can fall back to a sane default.
/// </summary>
internal static class Watchlist
{
    /// <summary>
    /// Recomputed on every access, giving UserProfile/.dorlazo/watchlist.json.
    /// </summary>
    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".dorlazo",
        "watchlist.json");

    /// <summary>
    /// Yields null when the file is missing, when reading or parsing throws, or when the file holds
    /// JSON null. Callers must handle all three the same way.
    /// </summary>
    public static string[]? Load()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            return JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path));
        }
        catch { return null; }
    }

    /// <summary>
    /// Creates the .dorlazo folder on first save and overwrites the whole file. Every exception is
    /// swallowed, so a failed save is invisible to the caller.
    /// </summary>
    public static void Save(string[] symbols)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(Path)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(Path, JsonSerializer.Serialize(symbols));
        }
        catch { /* non-fatal */ }
    }
}

public class NewsRow
{
    public int Id { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string Category { get; set; } = "general";
    public int Priority { get; set; }
    public string Author { get; set; } = "";
    public DateTime PublishedAt { get; set; }
}

public class NavCategoryRow
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Get-only, so the collection instance never changes and symbols are added to it in place.
    /// </summary>
    public ObservableCollection<NavSymbolRow> Symbols { get; } = new();
}

public class NavSymbolRow
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}

public partial class ModifyOrderViewModel : ObservableObject
{
    private readonly SignalRService _signalR;
    private readonly Order _order;

    [ObservableProperty] private double _stopLoss;
    [ObservableProperty] private double _takeProfit;
    [ObservableProperty] private int _trailingStop;
    [ObservableProperty] private double _pendingPrice;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isSubmitting;

    public int[] TrailingOptions { get; } = { 0, 15, 20, 30, 50, 100, 200 };

    public string HeaderText => $"Modify Order #{_order.Ticket}";
    public string SubHeader => $"{_order.Type} {_order.Lots} {_order.Symbol} @ {_order.OpenPrice:F5}";
    /// <summary>
    /// Only these four type strings count as pending, and this decides whether PendingPrice is sent
    /// or replaced by 0.
    /// </summary>
    public bool IsPending => _order.Type is "BuyLimit" or "SellLimit" or "BuyStop" or "SellStop";

    public event Action? Closed;

    public ModifyOrderViewModel(SignalRService signalR, Order order)
    {
        _signalR = signalR;
        _order = order;
        // An unset SL/TP (0) is shown as the open price, so the editor starts near the market,
        // e.g. OpenPrice 1.2500 with StopLoss 0 gives a StopLoss field of 1.2500. Backing fields
        // are set directly, so no change notifications fire here.
        _stopLoss = order.StopLoss != 0 ? order.StopLoss : order.OpenPrice;
        _takeProfit = order.TakeProfit != 0 ? order.TakeProfit : order.OpenPrice;
        _trailingStop = order.TrailingStop;
        _pendingPrice = order.OpenPrice;
    }

    [RelayCommand]
    private async Task Submit()
    {
        IsSubmitting = true;
        ErrorMessage = "";
        try
        {
            // An untouched SL/TP still sitting on the open-price default is sent as 0
            // ("leave unchanged") rather than as a stop placed on the open price.
            double sl = (_order.StopLoss == 0 && StopLoss == _order.OpenPrice) ? 0 : StopLoss;
            double tp = (_order.TakeProfit == 0 && TakeProfit == _order.OpenPrice) ? 0 : TakeProfit;
            await TradeRequest.SendAsync(_signalR, () => _signalR.ModifyOrderAsync(
                _order.Ticket, sl, tp,
                IsPending ? PendingPrice : 0,
                TrailingStop));
            // Reached only when the send completes without throwing, so a failed request leaves
            // the dialog open.
            Closed?.Invoke();
        }
        catch (Exception ex)
        {
            // The exception text is shown as-is in the dialog.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the submit state is always cleared.
            IsSubmitting = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Closed?.Invoke();
    }
}
