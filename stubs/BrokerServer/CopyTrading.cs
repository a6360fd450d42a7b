// Part of the stand-in for the broker's backend: copy trading (leaders, subscriptions, copied trades, fees).
using System.Collections.Concurrent;
using System.Security.Claims;
using DorlaZo.Desktop.Models;

namespace BrokerServer;

public record CopySubscribeRequest(long LeaderLogin, double LotMultiplier);

/// <summary>
/// Copy trading. Leaders are accounts with a profile (three are seeded, password "leader", with a
/// history of trades on past bars); their figures come from their orders. A subscription places a
/// copy of each new order of its leader on the follower's account at the multiplier and closes it
/// when the leader's order closes. Fees settle monthly: the leader's commission of the follower's
/// copy profit, after losses carried from earlier periods.
/// </summary>
public class CopyTrading
{
    public const string LeaderPassword = "leader";

    private sealed class Subscription
    {
        public int Id { get; init; }
        public long Follower { get; init; }
        public long Leader { get; init; }
        public double Multiplier { get; init; }
        /// <summary>Leader's ticket to its copy's ticket; touched only inside the broker's events.</summary>
        public Dictionary<int, int> Copies { get; } = [];
        /// <summary>When each copy closed and what it made.</summary>
        public ConcurrentQueue<(DateTime Time, double Profit)> Closed { get; } = new();
        public DateTime PeriodStart { get; set; }
        public double CarriedLoss { get; set; }
        public List<CopyFeeAccrualDto> Accruals { get; } = [];
    }

    private readonly Broker _broker;
    private readonly ConcurrentDictionary<long, LeaderProfileDto> _leaders = new();
    private readonly ConcurrentDictionary<int, Subscription> _subs = new();
    private int _nextSub, _nextAccrual;

    public CopyTrading(Broker broker)
    {
        _broker = broker;
        Seed(20001, "Alpine FX", "Rides the trend on EURUSD, four-hour bars.", 20, "EURUSD", 0.5, momentum: true);
        Seed(20002, "Quiet Waters", "Fades overextended GBPUSD moves.", 10, "GBPUSD", 0.3, momentum: false);
        Seed(20003, "Night Owl", "AUDUSD trend following, no commission.", 0, "AUDUSD", 1.0, momentum: true);
        _broker.OrderChanged += OnOrderChanged;
    }

    /// <summary>
    /// A leader account that traded every third four-hour bar of the last fifteen days: in the
    /// direction of the bar before (or against it), closed two bars later.
    /// </summary>
    private void Seed(long login, string name, string description, double commission, string symbol, double lots, bool momentum)
    {
        const double deposit = 10_000;
        var a = _broker.AddAccount(login, LeaderPassword, deposit);
        var bars = _broker.Bars(symbol, "H4", 90);
        // Seeded tickets stay below the broker's own, which start at 1000.
        int ticket = (int)(login % 100) * 100;
        for (int i = 1; i + 2 < bars.Length; i += 3)
        {
            bool buy = bars[i - 1].Close > bars[i - 1].Open == momentum;
            double open = bars[i].Open, close = bars[i + 2].Close;
            double profit = Math.Round((buy ? close - open : open - close) * lots * Broker.ContractSize, 2);
            a.History.Add(new Order
            {
                Ticket = ++ticket, Symbol = symbol, Type = buy ? "Buy" : "Sell", Lots = lots, OpenPrice = open,
                ClosePrice = close, Profit = profit, OpenTime = bars[i].Time
            });
            a.Balance += profit;
        }
        _leaders[login] = new LeaderProfileDto { IsRegistered = true, DisplayName = name, Description = description, CommissionPercent = commission, ListedPublicly = true };
    }

    // ── Leaders ─────────────────────────────────────────────────

    public List<TopTraderDto> Top(int take) =>
        _leaders.Where(l => l.Value.ListedPublicly).Select(l => Figures(l.Key, l.Value))
            .OrderByDescending(t => t.returnPct).Take(take).ToList();

    /// <summary>Trades, win rate and return from the account's closed orders; followers from the subscriptions.</summary>
    private TopTraderDto Figures(long login, LeaderProfileDto p)
    {
        var trades = _broker.History(login, DateTime.MinValue, DateTime.MaxValue).Where(o => !Broker.IsPending(o.Type)).ToList();
        double profit = trades.Sum(o => o.Profit), start = _broker.Account(login).Balance - profit;
        return new TopTraderDto
        {
            login = login, displayName = p.DisplayName, followers = _subs.Values.Count(s => s.Leader == login), trades = trades.Count,
            winRate = trades.Count == 0 ? 0 : Math.Round(100.0 * trades.Count(o => o.Profit > 0) / trades.Count, 1),
            returnPct = start <= 0 ? 0 : Math.Round(100 * profit / start, 2),
            commissionText = p.CommissionPercent > 0 ? $"{p.CommissionPercent:0.##}% of profit" : "Free"
        };
    }

    public LeaderProfileDto Me(long login) => _leaders.TryGetValue(login, out var p) ? p : new LeaderProfileDto();

    public LeaderProfileDto Become(long login, BecomeLeaderRequest req) => _leaders[login] = new LeaderProfileDto
    {
        IsRegistered = true, DisplayName = req.DisplayName, Description = req.Description,
        CommissionPercent = req.CommissionPercent, ListedPublicly = req.ListedPublicly
    };

    /// <summary>The leader's followers stop copying, their fees settled first.</summary>
    public void StopBeingLeader(long login)
    {
        foreach (var s in _subs.Values.Where(s => s.Leader == login)) End(s);
        _leaders.TryRemove(login, out _);
    }

    // ── Subscriptions ───────────────────────────────────────────

    public List<CopySubscriptionDto> Subscriptions(long login) =>
        _subs.Values.Where(s => s.Follower == login).OrderBy(s => s.Id).Select(Dto).ToList();

    public CopySubscriptionDto Subscribe(long login, CopySubscribeRequest req)
    {
        if (!_leaders.ContainsKey(req.LeaderLogin)) throw new KeyNotFoundException($"Leader {req.LeaderLogin} not found");
        var s = new Subscription
        {
            Id = Interlocked.Increment(ref _nextSub), Follower = login, Leader = req.LeaderLogin,
            Multiplier = req.LotMultiplier, PeriodStart = DateTime.UtcNow
        };
        _subs[s.Id] = s;
        return Dto(s);
    }

    public void Unsubscribe(long login, int id)
    {
        if (!_subs.TryGetValue(id, out var s) || s.Follower != login) throw new KeyNotFoundException($"Subscription {id} not found");
        End(s);
    }

    private void End(Subscription s)
    {
        _subs.TryRemove(s.Id, out _);
        lock (s)
        {
            Settle(s, DateTime.UtcNow);
            Accrue(s, DateTime.UtcNow);
        }
    }

    private CopySubscriptionDto Dto(Subscription s) => new()
    {
        SubscriptionId = s.Id, TraderTicket = s.Leader, TraderName = Me(s.Leader).DisplayName, Multiplier = s.Multiplier
    };

    /// <summary>Raised inside the broker's lock: copies the leader's orders and notes the copies' results.</summary>
    private void OnOrderChanged(long login, string action, Order o)
    {
        foreach (var s in _subs.Values)
        {
            if (s.Follower == login && action == "closed" && s.Copies.ContainsValue(o.Ticket)) s.Closed.Enqueue((DateTime.UtcNow, o.Profit));
            // Copies are not copied on, so no chain of subscriptions loops.
            if (s.Leader != login || o.Comment.StartsWith("copy of #")) continue;
            try
            {
                if (action == "opened" && !s.Copies.ContainsKey(o.Ticket))
                    s.Copies[o.Ticket] = _broker.Place(s.Follower, new PlaceOrderRequest
                    {
                        Symbol = o.Symbol, Type = o.Type, Lots = Math.Max(0.01, Math.Round(o.Lots * s.Multiplier, 2)),
                        Price = Broker.IsPending(o.Type) ? o.OpenPrice : 0, StopLoss = o.StopLoss, TakeProfit = o.TakeProfit,
                        Comment = $"copy of #{o.Ticket}"
                    }).Ticket;
                else if (action is "closed" or "deleted" && s.Copies.TryGetValue(o.Ticket, out var copy))
                    _broker.Close(s.Follower, copy, null);
            }
            // The follower's account refused the copy (not enough money), or the copy was closed already.
            catch (TradeException) { }
        }
    }

    // ── Fees ────────────────────────────────────────────────────

    private static DateTime NextPayout(DateTime periodStart) => new DateTime(periodStart.Year, periodStart.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);

    /// <summary>Books every monthly period that ended by `until`.</summary>
    private void Settle(Subscription s, DateTime until)
    {
        while (NextPayout(s.PeriodStart) <= until) Accrue(s, NextPayout(s.PeriodStart));
    }

    /// <summary>
    /// Ends the current period at `end`: the fee is the commission of the copy profit less the
    /// carried loss, paid from the follower's balance to the leader's; a net loss is carried on.
    /// </summary>
    private void Accrue(Subscription s, DateTime end)
    {
        double gross = Gross(s, end), pct = Me(s.Leader).CommissionPercent, net = gross - s.CarriedLoss;
        // The follower pays at most what its free margin covers.
        double fee = net > 0 ? Math.Min(Math.Round(net * pct / 100, 2), Math.Max(0, _broker.Account(s.Follower).FreeMargin)) : 0;
        s.Accruals.Add(new CopyFeeAccrualDto
        {
            Id = Interlocked.Increment(ref _nextAccrual), SubscriptionId = s.Id, FollowerLogin = s.Follower, LeaderLogin = s.Leader,
            PeriodStart = s.PeriodStart, PeriodEnd = end, GrossProfit = gross, CarriedLossIn = s.CarriedLoss, NetBase = net,
            FeePercent = pct, FeeAmount = fee, CarriedLossOut = net < 0 ? -net : 0, CreatedAt = DateTime.UtcNow
        });
        (s.CarriedLoss, s.PeriodStart) = (net < 0 ? -net : 0, end);
        if (fee <= 0) return;
        _broker.Credit(s.Follower, -fee);
        _broker.Credit(s.Leader, fee);
    }

    private static double Gross(Subscription s, DateTime end) =>
        Math.Round(s.Closed.Where(c => c.Time >= s.PeriodStart && c.Time < end).Sum(c => c.Profit), 2);

    private string Name(long login) => _leaders.TryGetValue(login, out var p) ? p.DisplayName : $"Account {login}";

    public List<CopyFeeFollowerRowDto> FeesAsFollower(long login) => _subs.Values.Where(s => s.Follower == login).OrderBy(s => s.Id).Select(s =>
    {
        lock (s)
        {
            Settle(s, DateTime.UtcNow);
            double gross = Gross(s, DateTime.MaxValue), pct = Me(s.Leader).CommissionPercent;
            return new CopyFeeFollowerRowDto
            {
                SubscriptionId = s.Id, LeaderLogin = s.Leader, LeaderName = Name(s.Leader), CommissionPercent = pct, Period = "Monthly",
                CurrentPeriodStart = s.PeriodStart, NextPayoutAt = NextPayout(s.PeriodStart), CurrentGrossProfit = gross,
                CarriedLoss = s.CarriedLoss, ProjectedFee = Math.Round(Math.Max(0, gross - s.CarriedLoss) * pct / 100, 2),
                TotalPaid = s.Accruals.Sum(a => a.FeeAmount), FeeEngineEnabled = true, RecentAccruals = s.Accruals.TakeLast(6).ToArray()
            };
        }
    }).ToList();

    public List<CopyFeeLeaderRowDto> FeesAsLeader(long login) => _subs.Values.Where(s => s.Leader == login).OrderBy(s => s.Id).Select(s =>
    {
        lock (s)
        {
            Settle(s, DateTime.UtcNow);
            double gross = Gross(s, DateTime.MaxValue), pct = Me(s.Leader).CommissionPercent;
            return new CopyFeeLeaderRowDto
            {
                SubscriptionId = s.Id, FollowerLogin = s.Follower, FollowerName = Name(s.Follower), CommissionPercent = pct, Period = "Monthly",
                NextPayoutAt = NextPayout(s.PeriodStart), CurrentGrossProfit = gross,
                ProjectedFee = Math.Round(Math.Max(0, gross - s.CarriedLoss) * pct / 100, 2),
                TotalEarned = s.Accruals.Sum(a => a.FeeAmount), FeeEngineEnabled = true, RecentAccruals = s.Accruals.TakeLast(6).ToArray()
            };
        }
    }).ToList();
}

public static class CopyTradingEndpoints
{
    public static void MapCopyTradingEndpoints(this WebApplication app)
    {
        var copy = new CopyTrading(app.Services.GetRequiredService<Broker>());
        app.MapGet("/api/copy/top", (int? take) => copy.Top(take ?? 50));
        app.MapGet("/api/copy/subscriptions", (ClaimsPrincipal user) => copy.Subscriptions(user.Login()));
        app.MapPost("/api/copy/subscribe", (CopySubscribeRequest req, ClaimsPrincipal user) => copy.Subscribe(user.Login(), req));
        app.MapDelete("/api/copy/subscriptions/{id:int}", (int id, ClaimsPrincipal user) => copy.Unsubscribe(user.Login(), id));
        app.MapGet("/api/copy/leader/me", (ClaimsPrincipal user) => copy.Me(user.Login()));
        app.MapPost("/api/copy/leader", (BecomeLeaderRequest req, ClaimsPrincipal user) => copy.Become(user.Login(), req));
        app.MapDelete("/api/copy/leader", (ClaimsPrincipal user) => copy.StopBeingLeader(user.Login()));
        app.MapGet("/api/copy/fees/as-follower", (ClaimsPrincipal user) => copy.FeesAsFollower(user.Login()));
        app.MapGet("/api/copy/fees/as-leader", (ClaimsPrincipal user) => copy.FeesAsLeader(user.Login()));
    }
}
