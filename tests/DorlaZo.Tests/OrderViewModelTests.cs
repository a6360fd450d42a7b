/*
 * Exercises the new, modify and close order view models through the shared API client and hub
 * connection of ServerFixture, then checks the result by reading open orders back from the server.
 * Orders are found by their comment or ticket, because every test shares one account. Several
 * tests first check that an invalid entry is refused locally or by the server before submitting a
 * valid one.
 */
using System.Globalization;
using BrokerServer;
using DorlaZo.Desktop.Models;
using DorlaZo.Desktop.Services;
using DorlaZo.DesktopMac.ViewModels;

namespace DorlaZo.Tests;

/// <summary>The new, modify and close order windows' view models against the stand-in broker.</summary>
public class OrderViewModelTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Formats with the invariant culture, so the text fields always get a dot as decimal separator
    /// whatever the test machine's locale.
    /// </summary>
    private static string Text(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// SingleOrDefault returns null when no order carries the comment and throws if two do, so each
    /// comment must be used only once on the account.
    /// </summary>
    private async Task<Order?> OpenOrder(string comment) =>
        (await server.Api.GetOpenOrdersAsync(Broker.DemoLogin)).SingleOrDefault(o => o.Comment == comment);

    /// <summary>
    /// A price of 0 is left for market orders; pending orders pass their own level.
    /// </summary>
    private Task<Order?> Place(string symbol, string type, double lots, double price = 0) =>
        server.Api.PlaceOrderAsync(new PlaceOrderRequest { Symbol = symbol, Type = type, Lots = lots, Price = price });

    [Fact]
    public async Task PlacesMarketPendingAndBracketOrders()
    {
        var vm = new OrderEntryViewModel(server.Api, server.SignalR);
        await vm.LoadAsync();
        Assert.Contains("EURUSD", vm.Symbols);
        vm.SelectedSymbol = "EURUSD";
        // One step up from the default volume gives the 0.02 lots asserted for the "market" order
        // below.
        vm.IncreaseVolumeCommand.Execute(null);
        vm.Comment = "market";
        await vm.BuyCommand.ExecuteAsync(null);

        // One quote is taken and used for both the pending price and the bracket levels, so they
        // are set relative to the same prices.
        var q = server.Broker.Quote("EURUSD");
        vm.SelectedOrderType = "BuyLimit";
        // A BuyLimit 0.01 below the bid; the server keeps that price as OpenPrice, checked to five
        // decimals.
        vm.PriceText = Text(q.Bid - 0.01);
        vm.Comment = "pending";
        await vm.PlaceCommand.ExecuteAsync(null);

        vm.SelectedOrderType = "Market";
        vm.IsBracket = true;
        // For a sell the stop loss sits above the bid and the take profit below the ask, e.g. a
        // bid of 1.1 gives a stop loss of 1.12; rounding to five places lets the exact tuple
        // comparison below match what the server stores.
        double sl = Math.Round(q.Bid + 0.02, 5), tp = Math.Round(q.Ask - 0.02, 5);
        (vm.StopLossText, vm.TakeProfitText, vm.Comment) = (Text(sl), Text(tp), "bracket");
        await vm.SellCommand.ExecuteAsync(null);

        // One empty error after three submissions, and each order found by its comment, show that
        // all three went through.
        Assert.Equal("", vm.ErrorMessage);
        var market = await OpenOrder("market");
        Assert.Equal(("Buy", 0.02), (market!.Type, market.Lots));
        var pending = await OpenOrder("pending");
        Assert.Equal("BuyLimit", pending!.Type);
        Assert.Equal(q.Bid - 0.01, pending.OpenPrice, 5);
        var bracket = await OpenOrder("bracket");
        Assert.Equal(("Sell", sl, tp), (bracket!.Type, bracket.StopLoss, bracket.TakeProfit));
    }

    [Fact]
    public async Task RefusesZeroVolumeAndPricelessPendingBeforeAnyCallAndShowsTheServersRefusal()
    {
        // All three attempts share the "refused" comment, so OpenOrder returning null proves none
        // of them reached the book.
        var vm = new OrderEntryViewModel(server.Api, server.SignalR) { SelectedSymbol = "GBPUSD", Comment = "refused" };
        vm.VolumeText = "0";
        // A zero volume has to produce an error message.
        await vm.BuyCommand.ExecuteAsync(null);
        Assert.NotEqual("", vm.ErrorMessage);

        vm.VolumeText = "0.01";
        vm.SelectedOrderType = "SellStop";
        await vm.PlaceCommand.ExecuteAsync(null);
        // A SellStop without a price is refused with a message mentioning the price.
        Assert.Contains("price", vm.ErrorMessage);
        Assert.Null(await OpenOrder("refused"));

        vm.SelectedOrderType = "Market";
        // A buy's stop loss above the ask passes local checks, so the "Invalid stops" text here is
        // the server's refusal shown as it came.
        vm.StopLossText = Text(server.Broker.Quote("GBPUSD").Ask + 0.05);
        await vm.BuyCommand.ExecuteAsync(null);
        Assert.StartsWith("Invalid stops", vm.ErrorMessage);
        Assert.Null(await OpenOrder("refused"));
    }

    [Fact]
    public async Task ModifyChangesStopsAndClosesOnlyWhenTheServerTookIt()
    {
        var order = (await Place("USDJPY", "Buy", 0.01))!;
        // Closed is the window's close signal; counting it shows whether the window would shut.
        var vm = new ModifyOrderViewModel(server.SignalR, order);
        int closed = 0;
        vm.Closed += () => closed++;

        (vm.StopLoss, vm.TakeProfit) = (order.OpenPrice + 1, order.OpenPrice + 2);
        await vm.SubmitCommand.ExecuteAsync(null);
        // For a buy, a stop loss above the open price is refused by the server and Closed stays at
        // zero.
        Assert.StartsWith("Invalid stops", vm.ErrorMessage);
        Assert.Equal(0, closed);

        (vm.StopLoss, vm.TakeProfit) = (order.OpenPrice - 1, order.OpenPrice + 2);
        await vm.SubmitCommand.ExecuteAsync(null);
        // A stop loss below and a take profit above the open price are accepted, and Closed fires
        // exactly once.
        Assert.Equal(1, closed);
        var modified = (await server.Api.GetOpenOrdersAsync(Broker.DemoLogin)).Single(o => o.Ticket == order.Ticket);
        Assert.Equal((order.OpenPrice - 1, order.OpenPrice + 2), (modified.StopLoss, modified.TakeProfit));

        // A hub that is not connected: the modify never reaches the server and the window stays.
        var offline = new ModifyOrderViewModel(new SignalRService(server.Api), order);
        offline.Closed += () => closed++;
        await offline.SubmitCommand.ExecuteAsync(null);
        Assert.NotEqual("", offline.ErrorMessage);
        Assert.Equal(1, closed);
    }

    [Fact]
    public async Task FiftyPercentCloseLeavesHalfTheVolume()
    {
        var order = (await Place("AUDUSD", "Sell", 0.1))!;
        var vm = new CloseOrderViewModel(server.SignalR, order);
        bool closed = false;
        vm.Closed += () => closed = true;

        // 0.2 lots exceeds the order's 0.1, so the close is refused.
        vm.CloseVolume = 0.2m;
        await vm.CloseCommand.ExecuteAsync(null);
        Assert.NotEqual("", vm.ErrorMessage);
        vm.CloseVolume = null;
        await vm.CloseCommand.ExecuteAsync(null);
        // An empty volume gets this exact message without closing the window.
        Assert.Equal("Enter a volume above 0.", vm.ErrorMessage);
        Assert.False(closed);

        // Fifty percent of 0.1 lots is 0.05, kept as a decimal so the value is exact.
        vm.SetPercentageCommand.Execute("50");
        Assert.Equal(0.05m, vm.CloseVolume);
        await vm.CloseCommand.ExecuteAsync(null);
        Assert.True(closed);
        // The partial close keeps the same ticket open with the remaining 0.05 lots.
        Assert.Equal(0.05, (await server.Api.GetOpenOrdersAsync(Broker.DemoLogin)).Single(o => o.Ticket == order.Ticket).Lots);
    }

    [Fact]
    public async Task ClosingAPendingOrderDeletesIt()
    {
        // A SellLimit 0.05 above the bid stays pending, so closing it must remove it from the open
        // orders instead of filling it.
        var order = (await Place("USDCHF", "SellLimit", 0.01, server.Broker.Quote("USDCHF").Bid + 0.05))!;
        var vm = new CloseOrderViewModel(server.SignalR, order);
        await vm.CloseCommand.ExecuteAsync(null);
        Assert.Equal("", vm.ErrorMessage);
        Assert.DoesNotContain(await server.Api.GetOpenOrdersAsync(Broker.DemoLogin), o => o.Ticket == order.Ticket);
    }
}
