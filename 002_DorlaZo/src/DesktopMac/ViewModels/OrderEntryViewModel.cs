/*
 * Collects a new order's fields as text and choices and sends them to ApiService as one
 * PlaceOrderRequest. LoadAsync fills the symbol list and picks the first symbol. Live quotes for
 * the selected symbol then arrive from SignalRService and are posted to the UI thread. All three
 * send commands share SendAsync, which checks volume and price before anything is sent and keeps
 * IsBusy set while the request runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// New-order dialog: Buy and Sell send market orders (a bracket when IsBracket), Place sends the
/// selected pending type. The server's refusal shows in ErrorMessage.
/// </summary>
public partial class OrderEntryViewModel : ObservableObject
{
    private readonly ApiService _api;

    public ObservableCollection<string> Symbols { get; } = new();
    [ObservableProperty] private string? _selectedSymbol;
    [ObservableProperty] private Quote? _quote;
    [ObservableProperty] private string _volumeText = "0.01";

    public string[] OrderTypes { get; } = { "Market", "BuyLimit", "SellLimit", "BuyStop", "SellStop" };
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPending))] private string _selectedOrderType = "Market";
    public bool IsPending => SelectedOrderType != "Market";

    [ObservableProperty] private string _priceText = "";
    [ObservableProperty] private string _stopLossText = "";
    [ObservableProperty] private string _takeProfitText = "";

    public string[] TimeInForceOptions { get; } = { "GTC", "Day", "GTD" };
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGtd))] private string _selectedTimeInForce = "GTC";
    public bool IsGtd => SelectedTimeInForce == "GTD";
    [ObservableProperty] private DateTimeOffset? _expiry;

    [ObservableProperty] private bool _guaranteedStop;
    [ObservableProperty] private bool _isBracket;
    [ObservableProperty] private string _comment = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isBusy;

    public event Action? Closed;

    public OrderEntryViewModel(ApiService api, SignalRService signalR)
    {
        _api = api;
        signalR.QuoteReceived += q =>
        {
            // Quotes for other symbols are dropped before posting, so only the selected symbol's
            // prices reach Quote.
            if (q.Symbol == SelectedSymbol) Dispatcher.UIThread.Post(() => Quote = q);
        };
    }

    public async Task LoadAsync()
    {
        foreach (var s in await _api.GetSymbolsAsync()) Symbols.Add(s.Name);
        // A symbol already chosen is kept.
        SelectedSymbol ??= Symbols.FirstOrDefault();
    }

    /// <summary>
    /// Clears the old symbol's price until a quote for the new one arrives.
    /// </summary>
    partial void OnSelectedSymbolChanged(string? value) => Quote = null;

    private static double Parse(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    [RelayCommand]
    private void IncreaseVolume() =>
        VolumeText = (Parse(VolumeText) + 0.01).ToString("0.00", CultureInfo.InvariantCulture);

    [RelayCommand]
    private void DecreaseVolume() =>
        VolumeText = Math.Max(0.01, Parse(VolumeText) - 0.01).ToString("0.00", CultureInfo.InvariantCulture);

    [RelayCommand]
    private Task Buy() => SendAsync("Buy");

    [RelayCommand]
    private Task Sell() => SendAsync("Sell");

    [RelayCommand]
    private Task Place() => SendAsync(SelectedOrderType);

    [RelayCommand]
    private void Cancel() => Closed?.Invoke();

    private async Task SendAsync(string type)
    {
        // Only "Buy" and "Sell" count as market orders; every other type needs a price above 0.
        bool pending = type is not ("Buy" or "Sell");
        double lots = Parse(VolumeText), price = Parse(PriceText);
        if (lots <= 0) { ErrorMessage = "Enter a volume above 0."; return; }
        if (pending && price <= 0) { ErrorMessage = "A pending order needs a price."; return; }

        var req = new PlaceOrderRequest
        {
            Symbol = SelectedSymbol ?? "", Type = type, Lots = lots, Price = pending ? price : 0,
            StopLoss = Parse(StopLossText), TakeProfit = Parse(TakeProfitText), Comment = Comment,
            TimeInForce = SelectedTimeInForce, Expiry = IsGtd ? Expiry?.UtcDateTime : null,
            GuaranteedStop = GuaranteedStop,
        };
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // A bracket is used only for market orders, carrying the request's own stop-loss and
            // take-profit.
            if (IsBracket && !pending) await _api.PlaceBracketAsync(req, req.StopLoss, req.TakeProfit);
            else await _api.PlaceOrderAsync(req);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Cleared in finally so a refused order does not leave the dialog busy.
            IsBusy = false;
        }
    }
}
