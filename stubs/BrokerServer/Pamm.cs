// Part of the stand-in for the broker's backend: PAMM funds and investments.
using System.Security.Claims;
using DorlaZo.Desktop.Models;

namespace BrokerServer;

public record PammSubscribeRequest(int FundId, double Capital);

/// <summary>
/// PAMM funds run by a manager. A fund's unit value grows at its yield (net of the manager's fee)
/// from the day it started; an investment holds units, so its value follows its fund.
/// </summary>
public class Pamm(Broker broker)
{
    private sealed record Fund(int Id, string Name, string Manager, double AnnualYield, double PerformanceFee, double ManagerCapital, DateTime Started);

    private sealed class Investment
    {
        public required Fund Fund { get; init; }
        public long Login { get; init; }
        public double Allocated { get; set; }
        public double Units { get; set; }
        /// <summary>Set on withdrawal: what was paid out.</summary>
        public double? PaidOut { get; set; }
    }

    private readonly List<Fund> _funds =
    [
        new(1, "Steady Carry", "Helena Brandt", 0.084, 0.20, 250_000, DateTime.UtcNow.AddDays(-540)),
        new(2, "Momentum FX", "Raj Patel", 0.162, 0.25, 120_000, DateTime.UtcNow.AddDays(-300)),
        new(3, "Asia Session Scalper", "Kenji Mori", 0.231, 0.30, 60_000, DateTime.UtcNow.AddDays(-120)),
    ];
    private readonly List<Investment> _investments = [];

    private static double UnitValue(Fund f) => Math.Pow(1 + f.AnnualYield, (DateTime.UtcNow - f.Started).TotalDays / 365);

    public List<PammFund> Funds()
    {
        lock (_investments)
            return _funds.Select(f =>
            {
                var open = _investments.Where(i => i.Fund == f && i.PaidOut is null).ToList();
                return new PammFund
                {
                    Id = f.Id, Name = f.Name, Manager = f.Manager, ExpectedYield = $"{f.AnnualYield * 100:0.0}% / year",
                    FeesDesc = $"{f.PerformanceFee * 100:0}% of profit, already out of the yield",
                    Aum = Math.Round(f.ManagerCapital * UnitValue(f) + open.Sum(i => i.Units * UnitValue(f)), 2),
                    Investors = open.Select(i => i.Login).Distinct().Count()
                };
            }).ToList();
    }

    public List<PammInvestor> Positions(long login)
    {
        lock (_investments) return _investments.Where(i => i.Login == login).Select(Dto).ToList();
    }

    /// <summary>The capital leaves the balance; it may not exceed the free margin.</summary>
    public PammInvestor Subscribe(long login, PammSubscribeRequest req)
    {
        var fund = _funds.FirstOrDefault(f => f.Id == req.FundId) ?? throw new KeyNotFoundException($"Fund {req.FundId} not found");
        broker.Credit(login, -req.Capital);
        lock (_investments)
        {
            var inv = _investments.FirstOrDefault(i => i.Login == login && i.Fund == fund && i.PaidOut is null);
            if (inv is null) _investments.Add(inv = new Investment { Fund = fund, Login = login });
            inv.Allocated += req.Capital;
            inv.Units += req.Capital / UnitValue(fund);
            return Dto(inv);
        }
    }

    /// <summary>The investment's current value returns to the balance.</summary>
    public PammInvestor Withdraw(long login, int fundId)
    {
        PammInvestor result;
        lock (_investments)
        {
            var inv = _investments.FirstOrDefault(i => i.Login == login && i.Fund.Id == fundId && i.PaidOut is null)
                ?? throw new KeyNotFoundException($"No open investment in fund {fundId}");
            inv.PaidOut = Math.Round(inv.Units * UnitValue(inv.Fund), 2);
            result = Dto(inv);
        }
        broker.Credit(login, result.CurrentValue);
        return result;
    }

    private static PammInvestor Dto(Investment i)
    {
        double value = i.PaidOut ?? Math.Round(i.Units * UnitValue(i.Fund), 2);
        return new PammInvestor
        {
            FundId = i.Fund.Id, FundName = i.Fund.Name, Allocated = i.Allocated, CurrentValue = value,
            ProfitLoss = Math.Round(value - i.Allocated, 2), Status = i.PaidOut is null ? "Open" : "Withdrawn", IsOpen = i.PaidOut is null
        };
    }
}

public static class PammEndpoints
{
    public static void MapPammEndpoints(this WebApplication app)
    {
        var pamm = new Pamm(app.Services.GetRequiredService<Broker>());
        app.MapGet("/api/pamm/funds", () => pamm.Funds());
        app.MapGet("/api/pamm/positions", (ClaimsPrincipal user) => pamm.Positions(user.Login()));
        app.MapPost("/api/pamm/subscribe", (PammSubscribeRequest req, ClaimsPrincipal user) => pamm.Subscribe(user.Login(), req));
        app.MapPost("/api/pamm/funds/{id:int}/withdraw", (int id, ClaimsPrincipal user) => pamm.Withdraw(user.Login(), id));
    }
}
