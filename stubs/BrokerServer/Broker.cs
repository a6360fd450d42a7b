// Part of the stand-in for the broker's backend: its in-memory state (accounts, symbols, prices, orders, tokens).
using System.Security.Cryptography;
using System.Text.Json;
using DorlaZo.Desktop.Models;

namespace BrokerServer;

/// <summary>A refused trade request, worded so that Mt4Error.FromTradeException maps it.</summary>
public class TradeException(string message) : Exception(message);

/// <summary>
/// The stand-in broker's whole state: accounts, symbols with their price paths, orders and the
/// sign-in tokens. Every member locks one gate; the events are raised inside it.
/// </summary>
public class Broker
{
    public const long DemoLogin = 10001;
    public const string DemoPassword = "demo";
    public const double ContractSize = 100_000;

    public class AccountState
    {
        public long Login { get; init; }
        public string Password { get; set; } = "";
        public string Currency { get; init; } = "USD";
        public int Leverage { get; init; } = 100;
        public double Balance { get; set; }
        public List<Order> Open { get; } = [];
        public List<Order> History { get; } = [];
    }

    public class SymbolState(string name, string description, int digits, int spread, double price, int seed)
    {
        public string Name => name;
        public string Description => description;
        public int Digits => digits;
        /// <summary>In points.</summary>
        public int Spread => spread;
        public double Point => Math.Pow(10, -digits);
        public PricePath Path { get; } = new(price, seed);
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, long> _tokens = [];
    private readonly Dictionary<string, string> _refreshTokens = [];
    private int _nextTicket = 1000;

    public Dictionary<long, AccountState> Accounts { get; } = [];
    public Dictionary<string, SymbolState> Symbols { get; } = [];

    /// <summary>(login, action, order): action is opened, modified, updated, closed or deleted.</summary>
    public event Action<long, string, Order>? OrderChanged;
    public event Action<Account>? AccountChanged;
    public event Action<Quote>? Ticked;

    public Broker()
    {
        AddAccount(DemoLogin, DemoPassword, 10_000);
        foreach (var s in new SymbolState[]
        {
            new("EURUSD", "Euro vs US Dollar", 5, 12, 1.08500, 1),
            new("GBPUSD", "Great Britain Pound vs US Dollar", 5, 15, 1.27000, 2),
            new("USDJPY", "US Dollar vs Japanese Yen", 3, 14, 151.500, 3),
            new("AUDUSD", "Australian Dollar vs US Dollar", 5, 14, 0.66000, 4),
            new("USDCHF", "US Dollar vs Swiss Franc", 5, 16, 0.88000, 5),
        })
            Symbols[s.Name] = s;
    }

    public AccountState AddAccount(long login, string password, double balance)
    {
        lock (_gate) return Accounts[login] = new AccountState { Login = login, Password = password, Balance = balance };
    }

    // ── Sign-in ─────────────────────────────────────────────────

    /// <summary>Tokens when the password matches, else null.</summary>
    public LoginResponse? SignIn(long login, string password)
    {
        lock (_gate)
        {
            if (!Accounts.TryGetValue(login, out var a) || a.Password != password) return null;
            var r = new LoginResponse { AccessToken = NewToken(), RefreshToken = NewToken() };
            _tokens[r.AccessToken] = login;
            _refreshTokens[r.RefreshToken] = r.AccessToken;
            return r;
        }
    }

    public void SignOut(string refreshToken)
    {
        lock (_gate)
            if (_refreshTokens.Remove(refreshToken, out var access)) _tokens.Remove(access);
    }

    /// <summary>The login a bearer token belongs to.</summary>
    public long? LoginOf(string token)
    {
        lock (_gate) return _tokens.TryGetValue(token, out var login) ? login : null;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    // ── Market ──────────────────────────────────────────────────

    public SymbolState Symbol(string name) =>
        Symbols.TryGetValue(name, out var s) ? s : throw new TradeException($"Symbol {name} not found");

    public List<SymbolInfo> SymbolInfos() =>
        Symbols.Values.Select(s => new SymbolInfo { Name = s.Name, Description = s.Description, Digits = s.Digits }).ToList();

    public Quote Quote(string symbol)
    {
        lock (_gate)
        {
            var s = Symbol(symbol);
            double bid = Math.Round(s.Path.Last, s.Digits);
            return new Quote { Symbol = s.Name, Bid = bid, Ask = Math.Round(bid + s.Spread * s.Point, s.Digits), Digits = s.Digits, Spread = s.Spread };
        }
    }

    public static int TimeframeMinutes(string tf) => tf switch
    {
        "M1" => 1, "M5" => 5, "M15" => 15, "M30" => 30, "H1" => 60, "H4" => 240,
        "D1" => 1440, "W1" => 10080, "MN1" => 43200,
        _ => throw new ArgumentException($"Unknown timeframe {tf}")
    };

    /// <summary>The newest `count` bid bars, oldest first.</summary>
    public Bar[] Bars(string symbol, string tf, int count)
    {
        lock (_gate)
        {
            var s = Symbol(symbol);
            return s.Path.Bars(TimeframeMinutes(tf), count, s.Digits);
        }
    }

    /// <summary>Moves every symbol one tick, then fills pending orders and runs stops on it.</summary>
    public void Tick()
    {
        lock (_gate)
            foreach (var s in Symbols.Values)
            {
                s.Path.Tick(DateTime.UtcNow);
                var q = Quote(s.Name);
                Ticked?.Invoke(q);
                foreach (var a in Accounts.Values)
                {
                    bool touched = false;
                    foreach (var o in a.Open.Where(o => o.Symbol == s.Name).ToList())
                    {
                        touched = true;
                        if (IsPending(o.Type)) { TryFill(a, o, q); continue; }
                        o.Profit = Profit(o, o.Lots, q);
                        bool buy = o.Type == "Buy";
                        double close = buy ? q.Bid : q.Ask;
                        if (o.StopLoss > 0 && (buy ? close <= o.StopLoss : close >= o.StopLoss)
                            || o.TakeProfit > 0 && (buy ? close >= o.TakeProfit : close <= o.TakeProfit))
                            CloseAt(a, o, o.Lots, q);
                        else if (o.TrailingStop > 0) Trail(a, o, close, s.Point);
                    }
                    if (touched) AccountChanged?.Invoke(Account(a.Login));
                }
            }
    }

    private void TryFill(AccountState a, Order o, Quote q)
    {
        bool reached = o.Type switch
        {
            "BuyLimit" => q.Ask <= o.OpenPrice, "BuyStop" => q.Ask >= o.OpenPrice,
            "SellLimit" => q.Bid >= o.OpenPrice, _ => q.Bid <= o.OpenPrice,
        };
        if (!reached) return;
        o.Type = o.Type.StartsWith("Buy") ? "Buy" : "Sell";
        o.OpenTime = DateTime.UtcNow;
        o.Profit = Profit(o, o.Lots, q);
        OrderChanged?.Invoke(a.Login, "opened", Copy(o));
    }

    /// <summary>Moves the stop loss behind the price once the position is that far in profit.</summary>
    private void Trail(AccountState a, Order o, double close, double point)
    {
        double distance = o.TrailingStop * point;
        double sl = o.Type == "Buy" ? close - distance : close + distance;
        bool better = o.Type == "Buy"
            ? close - o.OpenPrice > distance && (o.StopLoss == 0 || sl > o.StopLoss)
            : o.OpenPrice - close > distance && (o.StopLoss == 0 || sl < o.StopLoss);
        if (!better) return;
        o.StopLoss = Math.Round(sl, Symbol(o.Symbol).Digits);
        OrderChanged?.Invoke(a.Login, "modified", Copy(o));
    }

    // ── Accounts and orders ─────────────────────────────────────

    private AccountState State(long login) =>
        Accounts.TryGetValue(login, out var a) ? a : throw new KeyNotFoundException($"Account {login} not found");

    /// <summary>Balance, equity, margin and free margin computed from the open positions at the current quotes.</summary>
    public Account Account(long login)
    {
        lock (_gate)
        {
            var a = State(login);
            var positions = a.Open.Where(o => !IsPending(o.Type)).ToList();
            double equity = a.Balance + positions.Sum(o => Profit(o, o.Lots, Quote(o.Symbol)));
            double margin = Math.Round(positions.Sum(o => Margin(a, o.Symbol, o.Lots)), 2);
            return new Account
            {
                Login = a.Login, Balance = Math.Round(a.Balance, 2), Equity = Math.Round(equity, 2), Margin = margin,
                FreeMargin = Math.Round(equity - margin, 2), Leverage = a.Leverage, Currency = a.Currency
            };
        }
    }

    /// <summary>Adds `amount` (negative: takes it) to the balance; refused when the free margin does not cover it.</summary>
    public Account Credit(long login, double amount)
    {
        lock (_gate)
        {
            double free = Account(login).FreeMargin;
            if (free + amount < 0) throw new TradeException($"Not enough money: free margin {free:F2}");
            State(login).Balance += amount;
            var account = Account(login);
            AccountChanged?.Invoke(account);
            return account;
        }
    }

    /// <summary>Open positions and pending orders.</summary>
    public List<Order> OpenOrders(long login)
    {
        lock (_gate) return State(login).Open.Select(Copy).ToList();
    }

    public List<Order> History(long login, DateTime from, DateTime to)
    {
        lock (_gate) return State(login).History.Where(o => o.OpenTime >= from && o.OpenTime <= to).Select(Copy).ToList();
    }

    public Order Place(long login, PlaceOrderRequest req)
    {
        lock (_gate)
        {
            var a = State(login);
            var s = Symbol(req.Symbol);
            var q = Quote(s.Name);
            CheckVolume(req.Lots);
            bool pending = IsPending(req.Type);
            if (!pending && req.Type is not ("Buy" or "Sell")) throw new TradeException($"Unknown order type {req.Type}");
            double price = pending ? Math.Round(req.Price, s.Digits) : req.Type == "Buy" ? q.Ask : q.Bid;
            if (pending) CheckPendingPrice(req.Type, price, q);
            CheckStops(req.Type, pending ? price : req.Type == "Buy" ? q.Bid : q.Ask, req.StopLoss, req.TakeProfit);
            if (!pending)
            {
                double required = Margin(a, s.Name, req.Lots), free = Account(login).FreeMargin;
                if (required > free) throw new TradeException($"Not enough money: free margin {free:F2}, required {required:F2}");
            }
            var o = new Order
            {
                Ticket = _nextTicket++, Symbol = s.Name, Type = req.Type, Lots = req.Lots, OpenPrice = price,
                StopLoss = Math.Round(req.StopLoss, s.Digits), TakeProfit = Math.Round(req.TakeProfit, s.Digits),
                Comment = req.Comment, OpenTime = DateTime.UtcNow
            };
            a.Open.Add(o);
            OrderChanged?.Invoke(login, "opened", Copy(o));
            AccountChanged?.Invoke(Account(login));
            return Copy(o);
        }
    }

    /// <summary>A price above zero moves a pending order's open price.</summary>
    public Order Modify(long login, int ticket, double price, double stopLoss, double takeProfit, int trailingStop)
    {
        lock (_gate)
        {
            var a = State(login);
            var o = Find(a, ticket);
            var q = Quote(o.Symbol);
            bool pending = IsPending(o.Type);
            double open = pending && price > 0 ? Math.Round(price, q.Digits) : o.OpenPrice;
            if (pending) CheckPendingPrice(o.Type, open, q);
            CheckStops(o.Type, pending ? open : o.Type == "Buy" ? q.Bid : q.Ask, stopLoss, takeProfit);
            (o.OpenPrice, o.StopLoss, o.TakeProfit, o.TrailingStop) =
                (open, Math.Round(stopLoss, q.Digits), Math.Round(takeProfit, q.Digits), trailingStop);
            OrderChanged?.Invoke(login, "modified", Copy(o));
            AccountChanged?.Invoke(Account(login));
            return Copy(o);
        }
    }

    /// <summary>Closes `lots` of a position at the market (all of it when null); a pending order is deleted.</summary>
    public Order Close(long login, int ticket, double? lots)
    {
        lock (_gate)
        {
            var a = State(login);
            var o = Find(a, ticket);
            if (IsPending(o.Type)) return Delete(login, ticket);
            double volume = lots ?? o.Lots;
            CheckVolume(volume);
            if (volume > o.Lots + 1e-9) throw new TradeException($"Invalid volume {volume}: order #{ticket} has {o.Lots} lots");
            return CloseAt(a, o, volume, Quote(o.Symbol));
        }
    }

    public Order Delete(long login, int ticket)
    {
        lock (_gate)
        {
            var a = State(login);
            var o = Find(a, ticket);
            if (!IsPending(o.Type)) throw new TradeException($"Order #{ticket} is not a pending order");
            a.Open.Remove(o);
            a.History.Add(o);
            OrderChanged?.Invoke(login, "deleted", Copy(o));
            AccountChanged?.Invoke(Account(login));
            return Copy(o);
        }
    }

    /// <summary>
    /// Books the profit of `lots` into the balance. A partial close keeps the ticket open with the
    /// rest and puts the closed part into the history under a ticket of its own.
    /// </summary>
    private Order CloseAt(AccountState a, Order o, double lots, Quote q)
    {
        double profit = Profit(o, lots, q);
        a.Balance += profit;
        double closePrice = o.Type == "Buy" ? q.Bid : q.Ask;
        Order closed;
        if (Math.Abs(lots - o.Lots) < 1e-9)
        {
            a.Open.Remove(o);
            (o.ClosePrice, o.Profit) = (closePrice, profit);
            closed = o;
            OrderChanged?.Invoke(a.Login, "closed", Copy(o));
        }
        else
        {
            o.Lots = Math.Round(o.Lots - lots, 2);
            o.Profit = Profit(o, o.Lots, q);
            closed = Copy(o);
            (closed.Ticket, closed.Lots, closed.ClosePrice, closed.Profit, closed.Comment) =
                (_nextTicket++, lots, closePrice, profit, $"partial close of #{o.Ticket}");
            OrderChanged?.Invoke(a.Login, "updated", Copy(o));
        }
        a.History.Add(closed);
        AccountChanged?.Invoke(Account(a.Login));
        return Copy(closed);
    }

    private static Order Find(AccountState a, int ticket) =>
        a.Open.FirstOrDefault(o => o.Ticket == ticket) ?? throw new TradeException($"Order #{ticket} not found");

    public static bool IsPending(string type) => type is "BuyLimit" or "SellLimit" or "BuyStop" or "SellStop";

    private static void CheckVolume(double lots)
    {
        if (lots < 0.01 || lots > 100 || Math.Abs(lots * 100 - Math.Round(lots * 100)) > 1e-6)
            throw new TradeException($"Invalid volume {lots}: lots go from 0.01 to 100 in steps of 0.01");
    }

    private static void CheckPendingPrice(string type, double price, Quote q)
    {
        bool ok = type switch
        {
            "BuyLimit" => price < q.Ask, "BuyStop" => price > q.Ask,
            "SellLimit" => price > q.Bid, _ => price < q.Bid,
        };
        if (!ok) throw new TradeException($"Invalid stops: {type} price {price} is on the wrong side of the market ({q.Bid}/{q.Ask})");
    }

    /// <summary>A buy's stop loss lies below `reference` and its take profit above; a sell's the other way.</summary>
    private static void CheckStops(string type, double reference, double stopLoss, double takeProfit)
    {
        bool buy = type.StartsWith("Buy");
        if (stopLoss > 0 && (buy ? stopLoss >= reference : stopLoss <= reference))
            throw new TradeException($"Invalid stops: stop loss {stopLoss} must be {(buy ? "below" : "above")} {reference}");
        if (takeProfit > 0 && (buy ? takeProfit <= reference : takeProfit >= reference))
            throw new TradeException($"Invalid stops: take profit {takeProfit} must be {(buy ? "above" : "below")} {reference}");
    }

    /// <summary>Profit in the account currency of closing `lots` of a position at quote `q`.</summary>
    private double Profit(Order o, double lots, Quote q)
    {
        double diff = o.Type == "Buy" ? q.Bid - o.OpenPrice : o.OpenPrice - q.Ask;
        return Math.Round(ToAccountCurrency(o.Symbol[3..], diff * lots * ContractSize), 2);
    }

    private double Margin(AccountState a, string symbol, double lots) =>
        ToAccountCurrency(symbol[..3], lots * ContractSize) / a.Leverage;

    /// <summary>Converts an amount in currency `ccy` to USD through the symbols' bids.</summary>
    private double ToAccountCurrency(string ccy, double amount) =>
        ccy == "USD" ? amount
        : Symbols.ContainsKey(ccy + "USD") ? amount * Symbols[ccy + "USD"].Path.Last
        : amount / Symbols["USD" + ccy].Path.Last;

    /// <summary>Events and replies carry copies, so later changes don't race their serialization.</summary>
    private static Order Copy(Order o) => JsonSerializer.Deserialize<Order>(JsonSerializer.SerializeToUtf8Bytes(o))!;
}
