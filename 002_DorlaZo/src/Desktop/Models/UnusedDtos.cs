namespace DorlaZo.Desktop.Models;

// Results and bodies of ApiService calls that no screen makes (analytics, visual strategies,
// journal, discovery, server backtest, signal marketplace); nothing reads their members.
public record AnalyticsReportDto;
public record VisualStrategyDto;
public record CompileStrategyResult;
public record StrategyGraph;
public record JournalTradeDto;
public record CurrencyStrengthDto;
public record ScreenerRowDto;
public record EconEventDto;
public record BacktestRequest;
public record BacktestResultDto;
public record SignalListing;
public record SignalSubscription;
