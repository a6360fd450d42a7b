/*
 * Loads the managed funds and this account's own allocations from ApiService into two observable
 * collections, and lets the user invest the entered amount in a fund or withdraw an open
 * allocation. Refresh fetches both lists and then replaces the collections' contents. Invest and
 * Withdraw call the API and then await Refresh, so the lists show the server's state after each
 * change. Every outcome, including any exception's message, is reported only through Status, and
 * no command lets an exception escape.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;

namespace DorlaZo.DesktopMac.ViewModels;

/// <summary>
/// PAMM / MAM: the managed funds open for investment, and this account's own allocations.
/// </summary>
public partial class PammViewModel : ObservableObject
{
    private readonly ApiService _api;

    [ObservableProperty] private double? _investmentAmount = 1000;
    [ObservableProperty] private string _status = "";

    public ObservableCollection<PammFund> Funds { get; } = new();
    public ObservableCollection<PammInvestor> MyInvestors { get; } = new();

    public PammViewModel(ApiService api) => _api = api;

    public Task LoadAsync() => Refresh();

    /// <summary>
    /// The attribute generates RefreshCommand for the view, while LoadAsync calls the same method
    /// directly.
    /// </summary>
    [RelayCommand]
    private async Task Refresh()
    {
        try
        {
            // Both lists are fetched before either collection is cleared, so a failure in either
            // call leaves the old contents on screen.
            var funds = await _api.GetPammFundsAsync();
            var mine = await _api.GetPammPositionsAsync();
            Funds.Clear();
            foreach (var f in funds) Funds.Add(f);
            MyInvestors.Clear();
            foreach (var i in mine) MyInvestors.Add(i);
            Status = $"{Funds.Count} fund(s), {MyInvestors.Count} allocation(s)";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Invest(PammFund? fund)
    {
        if (fund is null) return;
        // The pattern is also true for null, so a blank field is refused along with zero and
        // negative amounts.
        if (InvestmentAmount is not > 0)
        {
            Status = "Enter an amount above 0 to invest.";
            return;
        }
        try
        {
            await _api.PammSubscribeAsync(fund.Id, InvestmentAmount.Value);
            await Refresh();
            // Set after Refresh, so this message replaces the fund and allocation count that
            // Refresh wrote.
            Status = $"Invested {InvestmentAmount:N2} in {fund.Name}";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    private async Task Withdraw(PammInvestor? investor)
    {
        // A null or already closed allocation is ignored without changing Status.
        if (investor is null || !investor.IsOpen) return;
        try
        {
            var closed = await _api.PammWithdrawAsync(investor.FundId);
            await Refresh();
            // When the API returns null, the amount formats as empty text.
            Status = $"Withdrew {closed?.CurrentValue:N2} from {investor.FundName}";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
}
