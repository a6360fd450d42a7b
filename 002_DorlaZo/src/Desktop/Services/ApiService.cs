/*
 * Wraps the broker's HTTP JSON API for the desktop client, using one shared HttpClient whose base
 * address and bearer header hold the session. LoginAsync stores the access and refresh tokens and
 * puts the access token in the Authorization header, which every later request reuses. SetBaseUrl
 * builds a new client and copies the header over, and LogoutAsync clears both tokens and the
 * header. Reads use GetFromJsonAsync, and most array reads turn a JSON null into an empty array.
 * Writes check the status and throw either an Exception carrying the server's "message" (through
 * ExtractErrorAsync) or, for some endpoints, the HttpRequestException from
 * EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorlaZo.Desktop.Models;

namespace DorlaZo.Desktop.Services;

public class ApiService
{
    /// <summary>
    /// Not readonly because SetBaseUrl replaces it. Each method reads the field when it is called,
    /// so a request already in flight finishes on the old client.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Starting address. It is kept in step with the client's BaseAddress by the constructor and
    /// SetBaseUrl.
    /// </summary>
    private string _baseUrl = "http://localhost:5000";
    public string BaseUrl => _baseUrl;
    /// <summary>
    /// Only LoginAsync sets the tokens and only LogoutAsync clears them. SetBaseUrl reads the
    /// access token so it can carry the session to a new client.
    /// </summary>
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }

    public ApiService()
    {
        // The first client has no Authorization header, so endpoints that need a session only work
        // after LoginAsync.
        _http = new HttpClient { BaseAddress = new Uri(_baseUrl) };
    }

    /// <summary>Point at the broker API. Defaults to the local dev server.</summary>
    public void SetBaseUrl(string url)
    {
        // Blank or whitespace input changes nothing: the current URL, client and header stay in
        // place.
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "https://" + url;
        // Force HTTPS for any non-localhost host so the JWT isn't sent in the
        // clear.
        if (url.StartsWith("http://") &&
            !url.Contains("localhost") && !url.Contains("127.0.0.1"))
        {
            url = "https://" + url.Substring("http://".Length);
        }
        _baseUrl = url;
        // A fresh client is built because HttpClient does not allow BaseAddress to change once it
        // has sent a request.
        var http = new HttpClient { BaseAddress = new Uri(url) };
        // Copying the bearer header lets an existing session keep working after the server address
        // changes, with no new login.
        if (AccessToken != null)
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
        // The new client replaces the old one only after its address and header are set, so later
        // calls never see a half-configured client.
        _http = http;
    }

    public async Task<LoginResponse> LoginAsync(long login, string password, string server)
    {
        // Sends the login number, password and server name as a JSON object whose property names
        // match the parameter names.
        var resp = await _http.PostAsJsonAsync("/api/auth/login", new { login, password, server });
        // A failed login throws here with the server's message, before any token or header changes,
        // so an earlier session's token stays in place.
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Login failed"));
        // A successful status with a JSON null body throws too, so the tokens are never set from a
        // missing response.
        var result = await resp.Content.ReadFromJsonAsync<LoginResponse>() ?? throw new Exception("Invalid login response");
        AccessToken = result.AccessToken;
        RefreshToken = result.RefreshToken;
        // The header goes on the current client and stays on every later request until LogoutAsync
        // or another login replaces it.
        _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
        return result;
    }

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status. Null comes back only
    /// when the body is JSON null.
    /// </summary>
    public async Task<Account?> GetAccountAsync(long login)
        => await _http.GetFromJsonAsync<Account>($"/api/accounts/{login}");

    /// <summary>
    /// Turning null into an empty array lets callers loop over the result with no null check. The
    /// other array reads below follow the same pattern.
    /// </summary>
    public async Task<Order[]> GetOpenOrdersAsync(long login)
        => await _http.GetFromJsonAsync<Order[]>($"/api/orders/open?login={login}") ?? Array.Empty<Order>();

    public async Task<Order[]> GetHistoryAsync(long login, DateTime from, DateTime to)
    {
        // The round-trip "O" format keeps the DateTime Kind, so UTC values carry "Z" and local
        // values carry their offset, escaped so that its '+' is not read as a space.
        var f = Uri.EscapeDataString(from.ToString("O"));
        var t = Uri.EscapeDataString(to.ToString("O"));
        return await _http.GetFromJsonAsync<Order[]>($"/api/orders/history?login={login}&from={f}&to={t}") ?? Array.Empty<Order>();
    }

    public async Task<SymbolInfo[]> GetSymbolsAsync()
        => await _http.GetFromJsonAsync<SymbolInfo[]>("/api/market/symbols") ?? Array.Empty<SymbolInfo>();

    /// <summary>
    /// The symbol and timeframe go into the path as given. count is sent as "limit" and defaults to
    /// 500 bars.
    /// </summary>
    public async Task<Bar[]> GetBarsAsync(string symbol, string timeframe, int count = 500)
        => await _http.GetFromJsonAsync<Bar[]>($"/api/market/history/{symbol}/{timeframe}?limit={count}") ?? Array.Empty<Bar>();

    public async Task LogoutAsync()
    {
        try
        {
            // The server is told about the logout only when a refresh token exists. The response
            // status is not checked, so a rejected logout still clears the local session.
            if (RefreshToken != null)
                await _http.PostAsJsonAsync("/api/auth/logout", new { refreshToken = RefreshToken });
        }
        finally
        {
            // Because this runs in finally, a network error during the logout call still leaves
            // the client logged out locally, with no stale bearer header.
            AccessToken = null;
            RefreshToken = null;
            _http.DefaultRequestHeaders.Authorization = null;
        }
    }

    // --- AI assistant ---

    public async Task<AiProviderInfo[]> GetAiProvidersAsync()
        => await _http.GetFromJsonAsync<AiProviderInfo[]>("/api/ai/providers") ?? Array.Empty<AiProviderInfo>();

    public async Task<AiChatResult> AiChatAsync(string provider, IEnumerable<AiChatMsg> messages)
    {
        // The messages are sent as a JSON array together with the chosen provider name.
        var resp = await _http.PostAsJsonAsync("/api/ai/chat", new { provider, messages });
        if (!resp.IsSuccessStatusCode)
        {
            // The raw body is read as a string because an error response may not be JSON at all.
            var body = await resp.Content.ReadAsStringAsync();
            var msg = "The assistant could not respond.";
            try
            {
                using var doc = JsonDocument.Parse(body);
                // A non-JSON body, or a "message" that is not a string, throws inside the try and
                // is swallowed, so the generic text is kept. For example, {"message":"Rate
                // limited"} gives "Rate limited", while plain text gives the default.
                if (doc.RootElement.TryGetProperty("message", out var m)) msg = m.GetString() ?? msg;
            }
            catch { }
            throw new Exception(msg);
        }
        // A successful status with a JSON null body is reported as an empty AI response instead of
        // returning null.
        return await resp.Content.ReadFromJsonAsync<AiChatResult>() ?? throw new Exception("Empty AI response");
    }

    // --- Analytics ---

    public async Task<AnalyticsReportDto?> GetAnalyticsAsync(DateTime from, DateTime to)
    {
        // "o" is the same round-trip format as "O" in GetHistoryAsync, and both bounds are escaped
        // so that offsets with '+' arrive intact.
        var qs = $"/api/reports/analytics?from={Uri.EscapeDataString(from.ToString("o"))}&to={Uri.EscapeDataString(to.ToString("o"))}";
        // Returns null only for a JSON null body. A non-success status throws
        // HttpRequestException.
        return await _http.GetFromJsonAsync<AnalyticsReportDto>(qs);
    }

    // --- Visual strategy builder ---

    public async Task<VisualStrategyDto[]> ListStrategiesAsync()
        => await _http.GetFromJsonAsync<VisualStrategyDto[]>("/api/strategies") ?? Array.Empty<VisualStrategyDto>();

    public async Task<CompileStrategyResult?> CompileStrategyAsync(StrategyGraph graph)
    {
        var resp = await _http.PostAsJsonAsync("/api/strategies/compile", new { graph });
        // EnsureSuccessStatusCode throws HttpRequestException without the server's message, unlike
        // the endpoints that go through ExtractErrorAsync.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<CompileStrategyResult>();
    }

    public async Task<VisualStrategyDto> SaveStrategyAsync(int? id, string name, StrategyGraph graph)
    {
        // id is always included, and a null id goes out as a JSON null.
        var resp = await _http.PostAsJsonAsync("/api/strategies", new { id, name, graph });
        resp.EnsureSuccessStatusCode();
        // The null-forgiving operator only silences the compiler. A JSON null body still makes
        // this return null.
        return (await resp.Content.ReadFromJsonAsync<VisualStrategyDto>())!;
    }

    public async Task DeployStrategyAsync(int id)
    {
        // The deploy request is a POST with no body, so the strategy id in the path is its only
        // input.
        var resp = await _http.PostAsync($"/api/strategies/{id}/deploy", null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Deploy failed"));
    }

    // --- Trading journal ---

    public async Task<JournalTradeDto[]> GetJournalAsync(DateTime from, DateTime to)
    {
        var qs = $"/api/journal?from={Uri.EscapeDataString(from.ToString("o"))}&to={Uri.EscapeDataString(to.ToString("o"))}";
        return await _http.GetFromJsonAsync<JournalTradeDto[]>(qs) ?? Array.Empty<JournalTradeDto>();
    }

    public async Task SaveJournalAsync(int ticket, string? tags, string? notes)
    {
        // The ticket goes in the path. tags and notes may be null and are then sent as JSON nulls.
        var resp = await _http.PutAsJsonAsync($"/api/journal/{ticket}", new { tags, notes });
        resp.EnsureSuccessStatusCode();
    }

    // --- Market discovery ---

    public async Task<CurrencyStrengthDto[]> GetStrengthAsync()
        => await _http.GetFromJsonAsync<CurrencyStrengthDto[]>("/api/discovery/strength") ?? Array.Empty<CurrencyStrengthDto>();

    public async Task<ScreenerRowDto[]> GetScreenerAsync()
        => await _http.GetFromJsonAsync<ScreenerRowDto[]>("/api/discovery/screener") ?? Array.Empty<ScreenerRowDto>();

    public async Task<EconEventDto[]> GetCalendarAsync()
        => await _http.GetFromJsonAsync<EconEventDto[]>("/api/discovery/calendar") ?? Array.Empty<EconEventDto>();

    // --- Historical backtesting ---

    public async Task<BacktestResultDto?> RunBacktestAsync(BacktestRequest req)
    {
        // The whole request object is serialized as the body, so its property names set the JSON
        // field names.
        var resp = await _http.PostAsJsonAsync("/api/backtest", req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<BacktestResultDto>();
    }

    // --- Password / order execution ---

    public async Task ChangePasswordAsync(string oldPassword, string newPassword)
    {
        var resp = await _http.PostAsJsonAsync("/api/accounts/change-password",
            new { oldPassword, newPassword });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not change password"));
    }

    /// <summary>
    /// Returns the password the server generated. A missing body or a null Password is turned into
    /// an exception instead of returning null.
    /// </summary>
    public async Task<string> ResetOwnPasswordAsync(string oldPassword)
    {
        var resp = await _http.PostAsJsonAsync("/api/accounts/reset-password",
            new { oldPassword });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not reset password"));
        // This runs only after the status check, so an error body is never read as a password
        // response.
        var result = await resp.Content.ReadFromJsonAsync<GeneratedPasswordResponse>();
        return result?.Password ?? throw new Exception("Server returned no password");
    }

    public async Task<Order?> PlaceOrderAsync(PlaceOrderRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/orders", req);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Order rejected"));
        return await resp.Content.ReadFromJsonAsync<Order>();
    }

    /// <summary>
    /// The entry order and its stop-loss and take-profit prices are sent in a single request.
    /// </summary>
    public async Task<Order?> PlaceBracketAsync(PlaceOrderRequest entry, double stopLoss, double takeProfit)
    {
        // The entry request is wrapped unchanged, with the two price levels next to it in one
        // PlaceBracketRequest.
        var req = new PlaceBracketRequest { Entry = entry, StopLoss = stopLoss, TakeProfit = takeProfit };
        var resp = await _http.PostAsJsonAsync("/api/orders/bracket", req);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Bracket rejected"));
        return await resp.Content.ReadFromJsonAsync<Order>();
    }

    // --- PAMM ---

    public async Task<PammFund[]> GetPammFundsAsync()
        => await _http.GetFromJsonAsync<PammFund[]>("/api/pamm/funds") ?? Array.Empty<PammFund>();

    public async Task<PammInvestor[]> GetPammPositionsAsync()
        => await _http.GetFromJsonAsync<PammInvestor[]>("/api/pamm/positions") ?? Array.Empty<PammInvestor>();

    /// <summary>
    /// Sends the fund id and the capital amount. A rejection throws with the server's message, for
    /// example an amount the server will not accept.
    /// </summary>
    public async Task<PammInvestor?> PammSubscribeAsync(int fundId, double capital)
    {
        var resp = await _http.PostAsJsonAsync("/api/pamm/subscribe", new { fundId, capital });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Investment failed"));
        return await resp.Content.ReadFromJsonAsync<PammInvestor>();
    }

    public async Task<PammInvestor?> PammWithdrawAsync(int fundId)
    {
        // The withdrawal is a POST with no body, and the fund id in the path selects the position.
        var resp = await _http.PostAsync($"/api/pamm/funds/{fundId}/withdraw", null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Withdrawal failed"));
        return await resp.Content.ReadFromJsonAsync<PammInvestor>();
    }

    // --- Signal marketplace ---

    public async Task<SignalListing[]> GetSignalListingsAsync(int take = 50)
        => await _http.GetFromJsonAsync<SignalListing[]>($"/api/marketplace/signals?take={take}") ?? Array.Empty<SignalListing>();

    public async Task<SignalSubscription[]> GetMySignalSubscriptionsAsync()
        => await _http.GetFromJsonAsync<SignalSubscription[]>("/api/marketplace/signals/subscriptions") ?? Array.Empty<SignalSubscription>();

    public async Task<SignalSubscription?> SubscribeSignalAsync(int providerId)
    {
        var resp = await _http.PostAsJsonAsync("/api/marketplace/signals/subscribe", new { providerId });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Subscribe failed"));
        return await resp.Content.ReadFromJsonAsync<SignalSubscription>();
    }

    public async Task CancelSignalAsync(int subscriptionId)
    {
        // DELETE carries the subscription id in the path, and a failure throws with the server's
        // reason.
        var resp = await _http.DeleteAsync($"/api/marketplace/signals/subscriptions/{subscriptionId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Cancel failed"));
    }

    // --- Expert Advisors ---

    public async Task<EaDto[]> GetEasAsync()
        => await _http.GetFromJsonAsync<EaDto[]>("/api/ea") ?? Array.Empty<EaDto>();

    public async Task<HostedEaDto[]> GetHostedEasAsync()
        => await _http.GetFromJsonAsync<HostedEaDto[]>("/api/hostedea") ?? Array.Empty<HostedEaDto>();

    /// <summary>
    /// The hosted-EA request is serialized as given. On failure the server's message, or "Deploy
    /// failed", is thrown.
    /// </summary>
    public async Task<HostedEaDto?> CreateHostedEaAsync(CreateHostedEaRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/hostedea", req);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Deploy failed"));
        return await resp.Content.ReadFromJsonAsync<HostedEaDto>();
    }

    public async Task<HostedEaDto?> StartHostedEaAsync(int id)
    {
        var resp = await _http.PostAsync($"/api/hostedea/{id}/start", null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Start failed"));
        return await resp.Content.ReadFromJsonAsync<HostedEaDto>();
    }

    public async Task<HostedEaDto?> StopHostedEaAsync(int id)
    {
        var resp = await _http.PostAsync($"/api/hostedea/{id}/stop", null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Stop failed"));
        return await resp.Content.ReadFromJsonAsync<HostedEaDto>();
    }

    public async Task RemoveHostedEaAsync(int id)
    {
        var resp = await _http.DeleteAsync($"/api/hostedea/{id}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Remove failed"));
    }

    /// <summary>
    /// since is passed through as a query value with a default of 0, so a caller can ask for only
    /// the log lines after a point it already holds.
    /// </summary>
    public async Task<EaLogLine[]> GetHostedEaLogsAsync(int id, int since = 0)
        => await _http.GetFromJsonAsync<EaLogLine[]>($"/api/hostedea/{id}/logs?since={since}") ?? Array.Empty<EaLogLine>();

    // --- Custom indicators ---

    public async Task<CustomIndicatorDto[]> ListCustomIndicatorsAsync()
        => await _http.GetFromJsonAsync<CustomIndicatorDto[]>("/api/indicators/custom") ?? Array.Empty<CustomIndicatorDto>();

    public async Task<CustomIndicatorCompileResult?> CompileCustomIndicatorAsync(string source)
    {
        var resp = await _http.PostAsJsonAsync("/api/indicators/custom/compile", new { source });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Compile failed"));
        return await resp.Content.ReadFromJsonAsync<CustomIndicatorCompileResult>();
    }

    /// <summary>
    /// paramValues defaults to null and is then sent as a JSON null alongside the source, symbol,
    /// timeframe, bar count and plot count.
    /// </summary>
    public async Task<CustomIndicatorRunResult?> RunCustomIndicatorAsync(
        string source, string symbol, string timeframe, int bars, int plotCount,
        Dictionary<string, string>? paramValues = null)
    {
        var resp = await _http.PostAsJsonAsync("/api/indicators/custom/run",
            new { source, symbol, timeframe, bars, plotCount, paramValues });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Run failed"));
        return await resp.Content.ReadFromJsonAsync<CustomIndicatorRunResult>();
    }

    public async Task<CustomIndicatorDto?> SaveCustomIndicatorAsync(
        int? id, string name, string source, string paramsJson, string plotsJson,
        int plotCount, bool oscillator)
    {
        // The parameter and plot definitions travel as JSON strings inside the JSON body, as they
        // were passed in.
        var resp = await _http.PostAsJsonAsync("/api/indicators/custom",
            new { id, name, source, paramsJson, plotsJson, plotCount, oscillator });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Save failed"));
        return await resp.Content.ReadFromJsonAsync<CustomIndicatorDto>();
    }

    public async Task RemoveCustomIndicatorAsync(int id)
    {
        var resp = await _http.DeleteAsync($"/api/indicators/custom/{id}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Delete failed"));
    }

    // --- Copy trading (leaderboard + subscriptions) ---

    public async Task<TopTraderDto[]> GetTopTradersAsync(int take = 50)
        => await _http.GetFromJsonAsync<TopTraderDto[]>($"/api/copy/top?take={take}") ?? Array.Empty<TopTraderDto>();

    public async Task<CopySubscriptionDto[]> GetCopySubscriptionsAsync()
        => await _http.GetFromJsonAsync<CopySubscriptionDto[]>("/api/copy/subscriptions") ?? Array.Empty<CopySubscriptionDto>();

    /// <summary>
    /// lotMultiplier defaults to 1.0 and is sent with the leader's login number.
    /// </summary>
    public async Task<CopySubscriptionDto?> SubscribeCopyAsync(long leaderLogin, double lotMultiplier = 1.0)
    {
        var resp = await _http.PostAsJsonAsync("/api/copy/subscribe", new { leaderLogin, lotMultiplier });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Subscribe failed"));
        return await resp.Content.ReadFromJsonAsync<CopySubscriptionDto>();
    }

    public async Task UnsubscribeCopyAsync(int subscriptionId)
    {
        var resp = await _http.DeleteAsync($"/api/copy/subscriptions/{subscriptionId}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Cancel failed"));
    }

    // --- Leader profile (signal provider) ---

    public async Task<LeaderProfileDto?> GetMyLeaderProfileAsync()
        => await _http.GetFromJsonAsync<LeaderProfileDto>("/api/copy/leader/me");

    /// <summary>
    /// The same POST is used for creating the leader profile and for updating it, as the fallback
    /// error text shows.
    /// </summary>
    public async Task<LeaderProfileDto?> BecomeLeaderAsync(BecomeLeaderRequest req)
    {
        var resp = await _http.PostAsJsonAsync("/api/copy/leader", req);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not update leader profile"));
        return await resp.Content.ReadFromJsonAsync<LeaderProfileDto>();
    }

    public async Task StopBeingLeaderAsync()
    {
        var resp = await _http.DeleteAsync("/api/copy/leader");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Could not stop being a leader"));
    }

    // --- Copy-trading fee settlements ---

    /// <summary>Fees the current user paid to leaders.</summary>
    public async Task<CopyFeeFollowerRowDto[]> GetCopyFeesAsFollowerAsync()
        => await _http.GetFromJsonAsync<CopyFeeFollowerRowDto[]>("/api/copy/fees/as-follower") ?? Array.Empty<CopyFeeFollowerRowDto>();

    /// <summary>Fees the current user earned as a leader.</summary>
    public async Task<CopyFeeLeaderRowDto[]> GetCopyFeesAsLeaderAsync()
        => await _http.GetFromJsonAsync<CopyFeeLeaderRowDto[]>("/api/copy/fees/as-leader") ?? Array.Empty<CopyFeeLeaderRowDto>();

    /// <summary>
    /// take is sent as a query value and defaults to 50 rows.
    /// </summary>
    public async Task<TrackRecordLeaderRow[]> GetTrackRecordLeaderboardAsync(int take = 50)
        => await _http.GetFromJsonAsync<TrackRecordLeaderRow[]>($"/api/track-record/leaderboard?take={take}") ?? Array.Empty<TrackRecordLeaderRow>();

    /// <summary>
    /// Turns a failed response into readable text. It returns the top-level "message" string when
    /// there is one and the fallback otherwise.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage resp, string fallback)
    {
        try
        {
            // An empty or non-JSON body makes this throw. The catch then sends control to the
            // fallback return.
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // A "message" that is missing or is not a string falls through to the fallback. For
            // example, {"message":"Insufficient margin"} gives "Insufficient margin", while
            // {"message":42} gives the fallback.
            if (body.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                return msg.GetString() ?? fallback;
        }
        catch { }
        return fallback;
    }
}
