using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// Close-order dialog: all or part of a position at the current price, or the deletion of a
/// pending order.
/// </summary>
public partial class CloseOrderViewModel : ObservableObject
{
    private readonly SignalRService _signalR;
    private readonly Order _order;
    private Quote? _quote;

    [ObservableProperty] private decimal? _closeVolume;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _isClosing;

    public decimal MaxVolume => (decimal)_order.Lots;
    public string OrderSummary => $"Close Order #{_order.Ticket}";
    public string OrderDetails => $"{_order.Type} {_order.Lots} {_order.Symbol} @ {_order.OpenPrice:F5}";
    private bool IsPending => _order.Type is "BuyLimit" or "SellLimit" or "BuyStop" or "SellStop";

    public event Action? Closed;

    public CloseOrderViewModel(SignalRService signalR, Order order)
    {
        _signalR = signalR;
        _order = order;
        _closeVolume = MaxVolume;
        _signalR.QuoteReceived += q => { if (q.Symbol == order.Symbol) _quote = q; };
    }

    [RelayCommand]
    private void SetPercentage(string percent) =>
        CloseVolume = Math.Round(MaxVolume * decimal.Parse(percent, CultureInfo.InvariantCulture) / 100, 2);

    [RelayCommand]
    private async Task Close()
    {
        if (CloseVolume > MaxVolume) { ErrorMessage = $"The order has only {MaxVolume} lots."; return; }
        if (!IsPending && CloseVolume is not > 0) { ErrorMessage = "Enter a volume above 0."; return; }
        IsClosing = true;
        ErrorMessage = "";
        try
        {
            if (IsPending)
                await TradeRequest.SendAsync(_signalR, () => _signalR.DeletePendingOrderAsync(_order.Ticket));
            else
            {
                // A buy closes at the bid, a sell at the ask; less than the whole volume is a partial close.
                double price = _quote is null ? 0 : _order.Type == "Buy" ? _quote.Bid : _quote.Ask;
                double? lots = CloseVolume < MaxVolume ? (double?)CloseVolume : null;
                await TradeRequest.SendAsync(_signalR, () => _signalR.CloseOrderAsync(_order.Ticket, price, lotsToClose: lots));
            }
            Closed?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsClosing = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Closed?.Invoke();
}

/// <summary>
/// The trading hub answers a refused request with no order and sends the reason to the caller as
/// TradeError; that reason is thrown here as the refusal.
/// </summary>
internal static class TradeRequest
{
    public static async Task SendAsync(SignalRService signalR, Func<Task<Order?>> call)
    {
        var refusal = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnRefused(string message) => refusal.TrySetResult(message);
        signalR.TradeError += OnRefused;
        try
        {
            if (await call() is null) throw new InvalidOperationException(await refusal.Task);
        }
        finally { signalR.TradeError -= OnRefused; }
    }
}
