/*
 * Plain data classes exchanged with the app's API services for the desktop tool windows. They
 * cover PAMM funds and the user's allocations, hosted EAs and their logs, custom indicator sources
 * and computed plots, and copy trading leaders, subscriptions and leader profiles. They hold
 * values only, with non-null string defaults so bound views never receive null text.
 */
namespace DorlaZo.Desktop.Models;

// ── PAMM ──────────────────────────────────────────────────────────────────
public class PammFund
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Manager { get; set; } = "";
    /// <summary>
    /// Yield and fees are held as text, not as numbers.
    /// </summary>
    public string ExpectedYield { get; set; } = "";
    public string FeesDesc { get; set; } = "";
    public double Aum { get; set; }
    public int Investors { get; set; }
}

/// <summary>The current user's allocation to one fund.</summary>
public class PammInvestor
{
    public int FundId { get; set; }
    public string FundName { get; set; } = "";
    public double Allocated { get; set; }
    public double CurrentValue { get; set; }
    public double ProfitLoss { get; set; }
    public string Status { get; set; } = "";
    public bool IsOpen { get; set; }
}

// ── Hosted EAs ────────────────────────────────────────────────────────────
public class EaDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Source is the EA's program text; EaStudioViewModel loads it into the editor and keeps Id as
    /// the saved EA that later saves update.
    /// </summary>
    public string Source { get; set; } = "";
    public bool Compiles { get; set; }
}

public class HostedEaDto
{
    public int Id { get; set; }
    public string EaName { get; set; } = "";
    public string Chart { get; set; } = "";
    public string State { get; set; } = "";
    public int Positions { get; set; }
    public double ProfitLoss { get; set; }
}

public class CreateHostedEaRequest
{
    public int EaId { get; set; }
    public string Symbol { get; set; } = "";
    public string Timeframe { get; set; } = "";
}

/// <summary>One journal or console line; Sequence is what a later "since" asks past.</summary>
public class EaLogLine
{
    /// <summary>
    /// EaStudioViewModel numbers its own console lines as the highest Sequence present plus one.
    /// </summary>
    public int Sequence { get; set; }
    public DateTime Time { get; set; }
    public string Level { get; set; } = "";
    public string Message { get; set; } = "";
}

// ── Custom indicators ─────────────────────────────────────────────────────
public class CustomIndicatorDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    /// <summary>
    /// Parameter and plot settings are carried as JSON text and are not parsed by these classes.
    /// </summary>
    public string ParamsJson { get; set; } = "";
    public string PlotsJson { get; set; } = "";
    public int PlotCount { get; set; }
    public bool Oscillator { get; set; }
}

public class CustomIndicatorCompileResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

public class CustomIndicatorRunResult
{
    public List<CustomIndicatorPlot> Plots { get; set; } = [];
}

/// <summary>One plot buffer, a point per bar (oldest first); a bar with no value has a null Value.</summary>
public class CustomIndicatorPlot
{
    public CustomIndicatorPoint[] Points { get; set; } = [];
}

public class CustomIndicatorPoint
{
    /// <summary>
    /// Nullable so that a bar without a value stays distinct from a real zero.
    /// </summary>
    public double? Value { get; set; }
}

// ── Copy trading ──────────────────────────────────────────────────────────
/// <summary>
/// Spelled in lower case because CopyTradingWindow binds these names by reflection, which is
/// case-sensitive.
/// </summary>
public class TopTraderDto
{
    /// <summary>
    /// CopyTradingViewModel passes login when subscribing and shows displayName in its status.
    /// </summary>
    public long login { get; set; }
    public string displayName { get; set; } = "";
    public int followers { get; set; }
    public int trades { get; set; }
    public double winRate { get; set; }
    public double returnPct { get; set; }
    public string commissionText { get; set; } = "";
}

public class CopySubscriptionDto
{
    /// <summary>
    /// The id that CopyTradingViewModel.Unsubscribe sends to stop this copy.
    /// </summary>
    public int SubscriptionId { get; set; }
    /// <summary>The leader's account login.</summary>
    public long TraderTicket { get; set; }
    public string TraderName { get; set; } = "";
    /// <summary>
    /// The lot multiplier chosen when subscribing.
    /// </summary>
    public double Multiplier { get; set; }
}

public class LeaderProfileDto
{
    /// <summary>
    /// When this is false, CopyTradingViewModel ignores the other fields.
    /// </summary>
    public bool IsRegistered { get; set; }
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public double CommissionPercent { get; set; }
    public bool ListedPublicly { get; set; }
}

public class BecomeLeaderRequest
{
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The copy trading form keeps this between 0 and 50 when it is adjusted by steps.
    /// </summary>
    public double CommissionPercent { get; set; }
    public bool ListedPublicly { get; set; }
}
