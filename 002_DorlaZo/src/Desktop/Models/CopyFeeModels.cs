/*
 * Holds the data shapes for copy-trading fee subscriptions and a performance leaderboard. A payout
 * history row records one period's profit, carried losses, fee percent and fee amount. Follower
 * and leader rows each describe one subscription from their own side and embed recent payout rows.
 * The leaderboard row holds ranking statistics. Each class pairs its raw values with read-only
 * string properties that format them for display, converting dates to local time and adding signs
 * or percent marks.
 */
namespace DorlaZo.Desktop.Models;

/// <summary>Subscription payout history row.</summary>
public class CopyFeeAccrualDto
{
    public int       Id              { get; set; }
    public int       SubscriptionId  { get; set; }
    public long      FollowerLogin   { get; set; }
    public long      LeaderLogin     { get; set; }
    public DateTime  PeriodStart     { get; set; }
    public DateTime  PeriodEnd       { get; set; }
    public double    GrossProfit     { get; set; }
    public double    CarriedLossIn   { get; set; }
    public double    NetBase         { get; set; }
    public double    FeePercent      { get; set; }
    public double    FeeAmount       { get; set; }
    public double    CarriedLossOut  { get; set; }
    public DateTime  CreatedAt       { get; set; }

    // ── Display helpers ────────────────────────────────────────────────────
    public string PeriodStr     => $"{PeriodStart.ToLocalTime():MM-dd} → {PeriodEnd.ToLocalTime():MM-dd}";
    /// <summary>
    /// Zero and positive amounts get an explicit "+", and negatives keep the minus sign from N2.
    /// For example, 1234.5 shows as "+1,234.50" under an en-US culture.
    /// </summary>
    public string GrossStr      => (GrossProfit >= 0 ? "+" : "") + GrossProfit.ToString("N2");
    public string NetBaseStr    => NetBase.ToString("N2");
    public string FeeStr        => FeeAmount.ToString("N2");
    public string CarriedOutStr => CarriedLossOut.ToString("N2");
    /// <summary>
    /// "0.##" drops trailing zeros: 12.5 shows as "12.5%" and 10 as "10%".
    /// </summary>
    public string FeePercentStr => FeePercent.ToString("0.##") + "%";
}

/// <summary>Follower's view of one subscription on this MT account.</summary>
public class CopyFeeFollowerRowDto
{
    public int SubscriptionId { get; set; }
    public long LeaderLogin { get; set; }
    public string LeaderName { get; set; } = "";
    public double CommissionPercent { get; set; }
    public string Period { get; set; } = "";
    public DateTime CurrentPeriodStart { get; set; }
    public DateTime? NextPayoutAt { get; set; }
    public double CurrentGrossProfit { get; set; }
    public double CarriedLoss { get; set; }
    public double ProjectedFee { get; set; }
    public double TotalPaid { get; set; }
    public bool FeeEngineEnabled { get; set; }
    public CopyFeeAccrualDto[] RecentAccruals { get; set; } = [];

    public string CommissionStr =>
        !(CommissionPercent > 0)
            ? "Commission: free"
            : $"Commission: {CommissionPercent:0.##}% of profit";
    public string CommissionPercentStr => CommissionPercent.ToString("0.##") + "%";
    public string PeriodPnlStr => (CurrentGrossProfit >= 0 ? "+" : "") + CurrentGrossProfit.ToString("N2");
    public string ProjectedFeeStr => ProjectedFee.ToString("N2");
    public string CarriedLossStr => CarriedLoss.ToString("N2");
    public string TotalPaidStr => TotalPaid.ToString("N2");
    /// <summary>
    /// No scheduled payout shows as a dash.
    /// </summary>
    public string NextPayoutStr => NextPayoutAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
    /// <summary>
    /// Only the date part is shown, after converting to local time.
    /// </summary>
    public string PeriodStartStr => CurrentPeriodStart.ToLocalTime().ToString("yyyy-MM-dd");
    public string FeeEngineStr => FeeEngineEnabled ? "On" : "Off";
}

/// <summary>Leader's view of one subscription.</summary>
public class CopyFeeLeaderRowDto
{
    public int SubscriptionId { get; set; }
    public long FollowerLogin { get; set; }
    public string FollowerName { get; set; } = "";
    public double CommissionPercent { get; set; }
    public string Period { get; set; } = "";
    public DateTime? NextPayoutAt { get; set; }
    public double CurrentGrossProfit { get; set; }
    public double ProjectedFee { get; set; }
    public double TotalEarned { get; set; }
    public bool FeeEngineEnabled { get; set; }
    public CopyFeeAccrualDto[] RecentAccruals { get; set; } = [];

    public string CommissionStr =>
        !(CommissionPercent > 0)
            ? "Commission: free"
            : $"Commission: {CommissionPercent:0.##}% of profit";
    public string CommissionPercentStr => CommissionPercent.ToString("0.##") + "%";
    /// <summary>
    /// Same sign rule as GrossStr: zero shows as "+0.00".
    /// </summary>
    public string PeriodPnlStr => (CurrentGrossProfit >= 0 ? "+" : "") + CurrentGrossProfit.ToString("N2");
    public string ProjectedFeeStr => ProjectedFee.ToString("N2");
    public string TotalEarnedStr => TotalEarned.ToString("N2");
    /// <summary>
    /// A null payout time shows as a dash, and a set one is shown in local time to the minute.
    /// </summary>
    public string NextPayoutStr => NextPayoutAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—";
    public string FeeEngineStr => FeeEngineEnabled ? "On" : "Off";
}

/// <summary>Verified track-record leaderboard row.</summary>
public class TrackRecordLeaderRow
{
    public int Rank { get; set; }
    public long Login { get; set; }
    public string DisplayName { get; set; } = "";
    public bool Verified { get; set; }
    public int TradeCount { get; set; }
    public double TotalReturnPercent { get; set; }
    public double MaxDrawdownPercent { get; set; }
    public double Sharpe { get; set; }
    public double ProfitFactor { get; set; }
    public double WinRatePercent { get; set; }
    public double ConsistencyScore { get; set; }

    /// <summary>
    /// Unverified rows show a dash rather than an empty cell.
    /// </summary>
    public string VerifiedStr => Verified ? "✓ Verified" : "—";
    /// <summary>
    /// One decimal place with an explicit "+" for zero and gains. For example, 12.345 shows as
    /// "+12.3%".
    /// </summary>
    public string ReturnStr => (TotalReturnPercent >= 0 ? "+" : "") + TotalReturnPercent.ToString("F1") + "%";
    /// <summary>
    /// Shown as stored, with no sign added, so whatever sign the value carries appears as is.
    /// </summary>
    public string DdStr => MaxDrawdownPercent.ToString("F1") + "%";
    public string WinRateStr => WinRatePercent.ToString("F1") + "%";
}
