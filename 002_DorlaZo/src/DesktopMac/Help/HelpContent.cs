/*
 * Holds the desktop app's built-in help text as one static, compiled-in table rather than loading
 * it from files or a server. The table is a single array of categories, each holding articles,
 * each holding content blocks, and all of it is built by nested constructor calls when the class
 * is first used. Nothing here searches, filters or renders the content. Any change to the help
 * text is therefore a change to this source and needs a rebuild. Array order is the only ordering
 * kept in the data, so reordering entries changes the order anything reading the array sees them
 * in.
 */
namespace DorlaZo.DesktopMac.Help;

/// <summary>
/// A static class with no methods, so the field below is its whole surface. All callers share the
/// one instance of the help tree. Because the field is initialised by the type's static
/// initialiser, a constructor that throws while building any nested entry would make the whole
/// class unusable, not just that one entry.
/// </summary>
public static class HelpContent
{
    /// <summary>
    /// Each category is built from a lowercase hyphenated key, a display title, an emoji and its
    /// articles. Each article is built from a key, a title, a one-line summary, a keyword array and
    /// its blocks. Keys are unique across categories and across all articles. Every keyword is
    /// lowercase, and some contain spaces. Blocks use named arguments in varying combinations:
    /// Title with Bullets and ImageCaption, Title with Paragraph, or a lone Note or ImageCaption.
    /// Not every article ends with an image caption. The readonly modifier fixes only the array
    /// reference, so elements stay assignable and any replacement is seen by every caller.
    /// </summary>
    public static readonly HelpCategory[] Categories = new HelpCategory[]
    {
        new HelpCategory(
            "getting-started",
            "Getting Started",
            "🚀",
            new[]
            {
                new HelpArticle(
                    "sign-in",
                    "Signing in to your account",
                    "Choose your broker, pick Live or Demo, and sign in with your account number.",
                    new[] { "login", "sign in", "broker", "server", "demo", "password", "2fa" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Every ZT4 terminal opens to the same three-step, broker-first "
                                       + "sign-in flow. You always need a broker, a server (Live or "
                                       + "Demo), and your account number."),
                        new HelpBlock(
                            Title: "Steps",
                            Bullets: new[]
                            {
                                "Pick your broker from the public broker directory.",
                                "Choose the server: Live for a funded account, or Demo to "
                                + "practice with virtual funds.",
                                "Enter your account number (login) and password. If "
                                + "two-factor authentication (2FA) is enabled, enter the "
                                + "6-digit code.",
                                "Press Sign in. Your charts, orders and history load "
                                + "automatically.",
                            }),
                        new HelpBlock(
                            Note: "New to the platform? You can open a fully-funded demo "
                                  + "account in under a minute from the sign-in screen — no "
                                  + "deposit required."),
                        new HelpBlock(ImageCaption: "Sign-in screen (shown when you are logged out)."),
                    }),
                new HelpArticle(
                    "layout",
                    "The terminal layout",
                    "A tour of the toolbar, Market Watch, charts, and the terminal panel.",
                    new[] { "layout", "panels", "toolbar", "market watch", "terminal", "overview" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "The workspace is organised into four areas, the same "
                                       + "on Web and Desktop:"),
                        new HelpBlock(
                            Bullets: new[]
                            {
                                "Top toolbar — New Order, timeframe, chart type, bar replay, "
                                + "and the tools (Analytics, Backtest, Discover, Strategy, "
                                + "Social, AI, Options, Help).",
                                "Market Watch (left) — your symbol watchlist with live "
                                + "bid/ask and spread. Double-click a symbol to open its chart.",
                                "Charts (centre) — one or more chart tabs with indicators and drawings.",
                                "Terminal panel (bottom) — open positions, pending orders, "
                                + "account history, balance, equity, margin and free margin.",
                            }),
                        new HelpBlock(
                            Note: "The same account works on Web, Desktop and Mobile at the "
                                  + "same time — orders and history stay in sync in real time."),
                        new HelpBlock(ImageCaption: "Main terminal screen after you sign in."),
                    }),
            }),
        new HelpCategory(
            "market-charts",
            "Market Watch & Charts",
            "📈",
            new[]
            {
                new HelpArticle(
                    "market-watch",
                    "Using Market Watch",
                    "Build your watchlist and open charts from live quotes.",
                    new[] { "market watch", "watchlist", "symbols", "quotes", "spread", "bid", "ask" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Market Watch lists the instruments you follow with "
                                       + "their live Bid, Ask and spread."),
                        new HelpBlock(
                            Bullets: new[]
                            {
                                "Click the + (or search) in the Market Watch header to add a symbol.",
                                "Double-click a symbol to open or focus its chart.",
                                "Use the row menu to remove a symbol from the list.",
                            }),
                        new HelpBlock(ImageCaption: "Left panel — \"Market Watch\"."),
                    }),
                new HelpArticle(
                    "charts",
                    "Charts, timeframes & chart types",
                    "Switch timeframes and chart styles including Heikin-Ashi, Renko and Range bars.",
                    new[] { "chart", "timeframe", "candlestick", "bar", "line", "heikin ashi", "renko", "range" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Charts support nine timeframes (M1, M5, M15, M30, "
                                       + "H1, H4, D1, W1, MN1) and several chart types."),
                        new HelpBlock(
                            Title: "Change timeframe",
                            Bullets: new[]
                            {
                                "Pick a timeframe in the toolbar — it applies to the active chart.",
                            },
                            ImageCaption: "Toolbar → timeframe buttons."),
                        new HelpBlock(
                            Title: "Change chart type",
                            Paragraph: "Candlestick, Bar and Line are classic types. "
                                       + "Heikin-Ashi smooths trend, Renko and Range bars "
                                       + "filter time/noise to show pure price movement.",
                            ImageCaption: "Chart panel → HA / Renko / Range buttons."),
                        new HelpBlock(
                            Title: "Bar replay",
                            Paragraph: "Replay scrubs through historical bars one at a time "
                                       + "so you can practise reading a chart or rehearse a "
                                       + "strategy. Press play, pause, step, and set the speed.",
                            ImageCaption: "Chart panel → replay control strip."),
                    }),
                new HelpArticle(
                    "indicators",
                    "Indicators & drawings",
                    "Add moving averages, oscillators and trendlines to a chart.",
                    new[] { "indicator", "moving average", "rsi", "macd", "bollinger", "ichimoku", "atr", "drawing", "trendline" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "You can overlay indicators (MA, Bollinger Bands, "
                                       + "Parabolic SAR, Ichimoku) and add oscillators in "
                                       + "separate panes (RSI, MACD, Stochastic, ATR)."),
                        new HelpBlock(
                            Bullets: new[]
                            {
                                "Open the indicator list from the chart toolbar.",
                                "Pick an indicator and set its parameters.",
                                "Use the drawing tools to add trendlines and levels.",
                            }),
                        new HelpBlock(ImageCaption: "Chart toolbar → indicators / drawing tools."),
                    }),
            }),
        new HelpCategory(
            "trading",
            "Trading",
            "💱",
            new[]
            {
                new HelpArticle(
                    "place-order",
                    "Placing an order",
                    "Market, Limit and Stop orders with stop-loss, take-profit and trailing stops.",
                    new[] { "order", "buy", "sell", "market", "limit", "stop", "lots", "volume", "stop loss", "take profit", "trailing" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Open the order ticket to place a trade. You can "
                                       + "place market orders (filled now) or pending "
                                       + "Limit/Stop orders (filled when price reaches "
                                       + "your level)."),
                        new HelpBlock(
                            Title: "Steps",
                            Bullets: new[]
                            {
                                "Click New Order in the toolbar (or double-click a symbol).",
                                "Choose the symbol and volume (lots).",
                                "Pick the order type: Market, Buy/Sell Limit, or Buy/Sell Stop.",
                                "Optionally set Stop Loss (SL), Take Profit (TP) and a Trailing Stop.",
                                "Press Buy or Sell to submit.",
                            }),
                        new HelpBlock(
                            Note: "A Trailing Stop moves your stop-loss in your favour "
                                  + "as price advances, locking in profit. Fixed-points, "
                                  + "step and ATR modes are supported."),
                        new HelpBlock(ImageCaption: "Toolbar → New Order."),
                    }),
                new HelpArticle(
                    "manage-positions",
                    "Managing open positions",
                    "Modify SL/TP, close fully or partially, and read your account figures.",
                    new[] { "position", "modify", "close", "partial close", "sl", "tp", "equity", "margin", "free margin" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Your open positions and pending orders live in the "
                                       + "bottom terminal panel with live profit/loss."),
                        new HelpBlock(
                            Bullets: new[]
                            {
                                "Double-click a position (or use its menu) to Modify the "
                                + "Stop Loss / Take Profit.",
                                "Press Close to exit a position; enter a smaller volume to "
                                + "close it partially.",
                                "Cancel a pending order from the same panel before it triggers.",
                            }),
                        new HelpBlock(
                            Title: "Account figures",
                            Paragraph: "Balance is your closed result. Equity = balance + "
                                       + "floating P&L. Margin is funds reserved for open "
                                       + "trades; Free Margin is what remains to open new trades."),
                        new HelpBlock(ImageCaption: "Bottom panel → Trade / Positions tab."),
                    }),
                new HelpArticle(
                    "alerts",
                    "Price alerts",
                    "Get notified when a symbol reaches a level — including with the AI assistant.",
                    new[] { "alert", "price alert", "notification", "trendline", "trigger" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Price alerts notify you when a symbol moves above "
                                       + "or below a level you choose. You can also anchor "
                                       + "an alert to a trendline so the level updates live."),
                        new HelpBlock(
                            Bullets: new[]
                            {
                                "Open Alerts.",
                                "Pick a symbol, a direction (Above / Below) and a price.",
                                "Save — you will be notified when it triggers.",
                            }),
                        new HelpBlock(
                            Note: "You can create an alert in plain English with the AI "
                                  + "assistant — see \"AI assistant\"."),
                        new HelpBlock(ImageCaption: "Notifications / Alerts (🔔)."),
                    }),
            }),
        new HelpCategory(
            "analysis",
            "Analysis & Automation",
            "🧪",
            new[]
            {
                new HelpArticle(
                    "journal-analytics",
                    "Trade journal & analytics",
                    "Performance KPIs, by-symbol / by-session breakdowns and R-multiples.",
                    new[] { "journal", "analytics", "performance", "win rate", "profit factor", "expectancy", "r multiple", "drawdown" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Analytics turns your closed trades into performance "
                                       + "metrics: win rate, profit factor, expectancy, "
                                       + "average R-multiple, max drawdown and Sharpe ratio, "
                                       + "plus breakdowns by symbol and trading session."),
                        new HelpBlock(
                            Paragraph: "The trade journal lets you tag each trade and add "
                                       + "notes so you can review what worked."),
                        new HelpBlock(ImageCaption: "Toolbar → Analytics."),
                    }),
                new HelpArticle(
                    "discovery",
                    "Market discovery",
                    "Screener, currency strength, correlation matrix and an economic calendar.",
                    new[] { "discovery", "screener", "currency strength", "correlation", "calendar", "news" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Discovery helps you find opportunities: a symbol "
                                       + "screener (sortable by change and spread), a "
                                       + "currency-strength meter, a correlation matrix for "
                                       + "your open positions, and an economic calendar "
                                       + "filtered by impact."),
                        new HelpBlock(ImageCaption: "Toolbar → Discover."),
                    }),
                new HelpArticle(
                    "strategy-ea",
                    "Strategy Builder & EA Studio",
                    "Build a strategy visually or upload an MQL4 Expert Advisor, then backtest it.",
                    new[] { "strategy", "ea", "expert advisor", "mql4", "ea4", "backtest", "automation", "algo" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "The visual Strategy Builder lets you assemble "
                                       + "entry/exit rules from indicators (RSI, Stochastic, "
                                       + "MACD, price-vs-MA) and compile them to a runnable "
                                       + ".ea4 strategy."),
                        new HelpBlock(
                            Paragraph: "EA Studio accepts MQL4 source (.mq4) or compiled .ea4 "
                                       + "Expert Advisors. Attach an EA to a chart, set its "
                                       + "inputs, and let it trade."),
                        new HelpBlock(
                            Title: "Backtesting",
                            Paragraph: "Run any strategy or EA over historical data with a "
                                       + "starting balance and spread to see the equity curve "
                                       + "and trade-by-trade journal before going live.",
                            ImageCaption: "Toolbar → Backtest."),
                        new HelpBlock(ImageCaption: "Toolbar → Experts / Strategy."),
                    }),
            }),
        new HelpCategory(
            "social-ai",
            "Community & AI",
            "🌐",
            new[]
            {
                new HelpArticle(
                    "copy-trading",
                    "Copy trading & Top Traders",
                    "Follow a leader to mirror their trades, or become a leader yourself.",
                    new[] { "copy trading", "top traders", "leader", "follow", "mirror", "subscribe" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Copy trading mirrors a leader's trades into your "
                                       + "account automatically — when they open, modify or "
                                       + "close, your account follows in real time."),
                        new HelpBlock(
                            Bullets: new[]
                            {
                                "Open Top Traders to browse leaders by track record, "
                                + "win rate and followers.",
                                "Follow a leader to start copying.",
                                "Use \"Become a Trader\" to publish your own track record "
                                + "so others can copy you.",
                            }),
                        new HelpBlock(
                            Note: "Copy trading carries risk — past performance does not "
                                  + "guarantee future results. Only allocate what you can "
                                  + "afford to lose."),
                        new HelpBlock(ImageCaption: "Top Traders tab."),
                    }),
                new HelpArticle(
                    "social",
                    "Social — ideas, squawk & leaders",
                    "Publish chart ideas, like and follow other traders, and chat in the live squawk.",
                    new[] { "social", "chart ideas", "feed", "like", "follow", "squawk", "chat", "leaders", "community" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "The Social hub has three tabs:"),
                        new HelpBlock(
                            Bullets: new[]
                            {
                                "Feed — publish a chart idea (symbol, direction, thesis), "
                                + "like others' ideas, follow authors, and open any idea on your chart.",
                                "Squawk — a broker-wide live chat feed; messages appear "
                                + "instantly for everyone connected.",
                                "Leaders — the copy-trade leaderboard with track records you can follow.",
                            }),
                        new HelpBlock(
                            Note: "A social follow is separate from copy trading — following "
                                  + "someone socially does not copy their trades."),
                        new HelpBlock(ImageCaption: "Toolbar → Social."),
                    }),
                new HelpArticle(
                    "ai-assistant",
                    "AI assistant",
                    "Natural-language alerts, an automatic risk radar, and journal insights.",
                    new[] { "ai", "assistant", "natural language", "risk", "anomaly", "insights" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "The AI assistant has three tools:"),
                        new HelpBlock(
                            Bullets: new[]
                            {
                                "Natural-language alerts — type \"tell me when gold breaks "
                                + "above 2400\" and it builds the alert for you to create "
                                + "with one click.",
                                "Risk radar — automatically scans your open positions for "
                                + "issues: low margin level, large floating drawdown, "
                                + "concentrated exposure, missing stop-losses and "
                                + "one-directional books.",
                                "Journal insights — summarises your trading history into "
                                + "specific, actionable observations.",
                            }),
                        new HelpBlock(
                            Note: "The Risk radar always works. Natural-language alerts and "
                                  + "journal insights require your broker to enable the AI "
                                  + "service; if it is off you will see a clear notice. AI "
                                  + "output is informational only and is not financial advice."),
                        new HelpBlock(ImageCaption: "Toolbar → AI."),
                    }),
                new HelpArticle(
                    "options",
                    "Options & greeks",
                    "An options chain, the greeks, and an implied-volatility term structure.",
                    new[] { "options", "greeks", "delta", "gamma", "vega", "theta", "rho", "implied volatility", "chain", "term structure" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "The Options tool prices a chain of calls and puts "
                                       + "around the live spot and shows the full greeks "
                                       + "(delta, gamma, vega, theta, rho) plus an "
                                       + "implied-volatility term structure."),
                        new HelpBlock(
                            Paragraph: "The spot price is taken from your live quote; you can "
                                       + "set the expiry and implied-volatility assumptions."),
                        new HelpBlock(
                            Note: "These are theoretical Black-Scholes values from a synthetic "
                                  + "volatility surface — for analysis and education, not a "
                                  + "tradable quote."),
                        new HelpBlock(ImageCaption: "Toolbar → Options."),
                    }),
            }),
        new HelpCategory(
            "account",
            "Account & Security",
            "🔒",
            new[]
            {
                new HelpArticle(
                    "password-2fa",
                    "Password, 2FA & investor access",
                    "Change or reset your password, enable two-factor auth, and the read-only investor password.",
                    new[] { "password", "change password", "reset", "2fa", "two factor", "totp", "investor", "security" },
                    new[]
                    {
                        new HelpBlock(
                            Title: "Change or reset your password",
                            Bullets: new[]
                            {
                                "Open Settings (⚙).",
                                "Use Change Password (enter old + new) or Reset to "
                                + "generate a strong password.",
                            },
                            ImageCaption: "Toolbar → ⚙ Settings."),
                        new HelpBlock(
                            Title: "Two-factor authentication (2FA)",
                            Paragraph: "Enable TOTP 2FA (Authy, Google Authenticator, "
                                       + "1Password) for an extra layer at sign-in."),
                        new HelpBlock(
                            Title: "Investor password",
                            Paragraph: "The investor (read-only) password lets someone view "
                                       + "your account and history without being able to "
                                       + "trade — useful for sharing results safely."),
                    }),
                new HelpArticle(
                    "sync-funds",
                    "Cross-device sync, deposits & withdrawals",
                    "Your settings follow you between devices; request deposits and withdrawals.",
                    new[] { "sync", "cross device", "settings", "deposit", "withdrawal", "funds", "balance" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Your watchlist, layout and preferences sync across "
                                       + "Web, Desktop and Mobile, so you pick up where you "
                                       + "left off on any device."),
                        new HelpBlock(
                            Paragraph: "Deposit and withdrawal requests are submitted from "
                                       + "the funds area and reviewed by your broker's back office."),
                        new HelpBlock(ImageCaption: "Settings / Funds area."),
                    }),
            }),
        new HelpCategory(
            "help-support",
            "Help & Support",
            "❓",
            new[]
            {
                new HelpArticle(
                    "troubleshooting",
                    "Troubleshooting & FAQ",
                    "Common questions about quotes, sign-in and read-only sessions.",
                    new[] { "faq", "troubleshooting", "problem", "no quotes", "cant trade", "read only", "help" },
                    new[]
                    {
                        new HelpBlock(
                            Title: "I don't see any quotes",
                            Paragraph: "Make sure symbols are added to Market Watch and that "
                                       + "your connection is online. Quotes stream in real time "
                                       + "once connected."),
                        new HelpBlock(
                            Title: "I can't place an order",
                            Paragraph: "You may be in a read-only investor session, or trading "
                                       + "may be restricted by your broker. Check the badge "
                                       + "near the New Order button."),
                        new HelpBlock(
                            Title: "My account looks different on another device",
                            Paragraph: "Settings sync within a few seconds — refresh or re-open "
                                       + "the app if a change has not appeared yet."),
                        new HelpBlock(
                            Note: "For account-specific issues (funds, licensing, restrictions) "
                                  + "contact your broker directly — they manage your account on the server."),
                    }),
                new HelpArticle(
                    "risk-disclaimer",
                    "Risk disclaimer",
                    "Important information about trading risk.",
                    new[] { "risk", "disclaimer", "warning", "compliance", "advice" },
                    new[]
                    {
                        new HelpBlock(
                            Paragraph: "Trading leveraged products such as forex and CFDs "
                                       + "carries a high level of risk and can result in the "
                                       + "loss of all your invested capital. It may not be "
                                       + "suitable for every investor."),
                        new HelpBlock(
                            Paragraph: "Nothing in this platform — including analytics, the AI "
                                       + "assistant, options analytics, screeners or copy-trade "
                                       + "leaderboards — constitutes financial, investment or "
                                       + "trading advice. Tools are informational only. Past "
                                       + "performance does not guarantee future results."),
                        new HelpBlock(
                            Paragraph: "Ensure you fully understand the risks involved and seek "
                                       + "independent advice if necessary. Only trade with money "
                                       + "you can afford to lose."),
                    }),
            }),
    };
}
