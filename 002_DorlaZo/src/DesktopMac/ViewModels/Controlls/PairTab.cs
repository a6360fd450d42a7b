using CommunityToolkit.Mvvm.ComponentModel;

namespace DorlaZo.DesktopMac.ViewModels.Controlls;

/// <summary>
/// One tab of the pair navigation: a symbol, the timeframe its chart shows and the tab's own
/// sizing and same-level settings.
/// </summary>
public partial class PairTab : ObservableObject
{
    public string Symbol { get; }

    [ObservableProperty] private string _timeframe = "H1";
    [ObservableProperty] private decimal? _deposit = 1000;
    [ObservableProperty] private double _lotSize = 0.01;
    [ObservableProperty] private decimal? _cycle;
    [ObservableProperty] private int _sameLevelBarCount = 3;
    [ObservableProperty] private double _sameLevelChaseRange = 3;
    [ObservableProperty] private double _sameLevelEquityRatio = 70;

    public PairTab(string symbol) => Symbol = symbol;

    /// <summary>The tab strip has no item template, so it shows this.</summary>
    public override string ToString() => Symbol;
}

/// <summary>The chart's order settings; the command panel edits its ATR source.</summary>
public partial class OrderType : ObservableObject
{
    [ObservableProperty] private int _atrSource = 14;
}
