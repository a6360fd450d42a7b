/*
 * Wraps the EA Studio HTTP endpoints as typed async calls for the desktop app. Each method builds
 * its own HttpClient from the shared ApiService base URL and bearer token, sends JSON and reads a
 * typed JSON reply. Failures take two shapes: compile and eval turn a failed status into a result
 * object with Success or Ok set false, while the other status-checking calls throw an Exception
 * carrying the server's message field or a fixed fallback. The debug calls after DebugStartAsync
 * take a session id string in the URL path, and DebugStopAsync ignores every error.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using DorlaZo.Desktop.Models;
using DorlaZo.Mql4Runtime;

namespace DorlaZo.Desktop.Services;

/// <summary>
/// Typed client for the EA Studio backend endpoints (CRUD on saved EAs,
/// compile, backtest, debug sessions).
/// </summary>
public class EaStudioApi
{
    /// <summary>
    /// Shared source of the base URL and access token, read afresh on each request rather than
    /// cached in this class.
    /// </summary>
    private readonly ApiService _api;

    public EaStudioApi(ApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// Creates a new client per call, which each caller disposes through its using declaration.
    /// Because the token is read at this moment, a login or logout recorded on ApiService applies
    /// from the next request on. With a null token the request goes out with no Authorization
    /// header.
    /// </summary>
    private HttpClient NewClient()
    {
        var http = new HttpClient { BaseAddress = new Uri(_api.BaseUrl) };
        if (_api.AccessToken != null)
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _api.AccessToken);
        return http;
    }

    /// <summary>
    /// Pulls a readable error out of a failed response. A body of {"message": "Bad symbol"} yields
    /// Bad symbol. A plain-text body makes the JSON read throw and a JSON array makes
    /// TryGetProperty throw, and the catch handles both. A missing or non-string message falls
    /// through, so each of these cases returns fallback.
    /// </summary>
    private static async Task<string> ExtractErrorAsync(HttpResponseMessage resp, string fallback)
    {
        try
        {
            var body = await resp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            if (body.TryGetProperty("message", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String)
                return m.GetString() ?? fallback;
        }
        catch { /* non-JSON body */ }
        return fallback;
    }

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a non-success status, so only a JSON null
    /// body reaches the empty-array fallback.
    /// </summary>
    public async Task<EaDto[]> ListAsync()
    {
        using var http = NewClient();
        return await http.GetFromJsonAsync<EaDto[]>("/api/ea") ?? Array.Empty<EaDto>();
    }

    /// <summary>
    /// Returns null only for a JSON null body; a 404 or other failed status throws instead of
    /// returning null.
    /// </summary>
    public async Task<EaDto?> GetAsync(int id)
    {
        using var http = NewClient();
        return await http.GetFromJsonAsync<EaDto>($"/api/ea/{id}");
    }

    /// <summary>
    /// Compile errors do not throw: a failed status or a null body becomes a result with Success
    /// false, so callers check Success instead of catching.
    /// </summary>
    public async Task<EaCompileResult> CompileAsync(string source)
    {
        using var http = NewClient();
        var resp = await http.PostAsJsonAsync("/api/ea/compile", new { source });
        if (!resp.IsSuccessStatusCode)
        {
            return new EaCompileResult { Success = false, Message = await ExtractErrorAsync(resp, "Compile failed") };
        }
        return await resp.Content.ReadFromJsonAsync<EaCompileResult>()
            ?? new EaCompileResult { Success = false, Message = "Empty compile response" };
    }

    /// <summary>
    /// A null id is serialized as JSON null in the request body, next to name and source.
    /// </summary>
    public async Task<EaDto> SaveAsync(int? id, string name, string source)
    {
        using var http = NewClient();
        var resp = await http.PostAsJsonAsync("/api/ea", new { id, name, source });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Save failed"));
        return await resp.Content.ReadFromJsonAsync<EaDto>() ?? throw new Exception("Empty save response");
    }

    public async Task RemoveAsync(int id)
    {
        using var http = NewClient();
        var resp = await http.DeleteAsync($"/api/ea/{id}");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Delete failed"));
    }

    /// <summary>
    /// Returns the raw bytes of the compiled EA. The fallback message tells the user that a compile
    /// must succeed before a download can work.
    /// </summary>
    public async Task<byte[]> DownloadCompiledAsync(int id)
    {
        using var http = NewClient();
        var resp = await http.GetAsync($"/api/ea/{id}/compiled");
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Download failed (compile must succeed first)"));
        return await resp.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// contentBase64 is sent as given, so the caller must already have Base64-encoded the compiled
    /// bytes.
    /// </summary>
    public async Task<EaDto> UploadCompiledAsync(string name, string contentBase64)
    {
        using var http = NewClient();
        var resp = await http.PostAsJsonAsync("/api/ea/upload-compiled", new { name, contentBase64 });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Upload failed"));
        return await resp.Content.ReadFromJsonAsync<EaDto>() ?? throw new Exception("Empty upload response");
    }

    public async Task<EaGalleryItem[]> GalleryAsync()
    {
        using var http = NewClient();
        return await http.GetFromJsonAsync<EaGalleryItem[]>("/api/ea/gallery") ?? Array.Empty<EaGalleryItem>();
    }

    public async Task<EaShareResponse> ShareAsync(int id)
    {
        using var http = NewClient();
        // Posts with no body; the id in the path alone selects the EA.
        var resp = await http.PostAsync($"/api/ea/{id}/share", content: null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Share failed"));
        return await resp.Content.ReadFromJsonAsync<EaShareResponse>() ?? throw new Exception("Empty share response");
    }

    public async Task<EaBacktestResponse> BacktestAsync(string source, string symbol, string timeframe,
        DateTime from, DateTime to, double initialBalance, Dictionary<string, string> @params,
        double spreadPoints)
    {
        using var http = NewClient();
        // The anonymous object's property names become the JSON field names, so renaming a
        // parameter changes the request the server receives; @params serializes as params.
        var resp = await http.PostAsJsonAsync("/api/ea/backtest", new
        {
            source, symbol, timeframe, from, to, initialBalance,
            @params, spreadPoints,
        });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Backtest failed"));
        return await resp.Content.ReadFromJsonAsync<EaBacktestResponse>() ?? throw new Exception("Empty backtest response");
    }

    // ---- Debug session start + breakpoint sync

    public async Task<DebugState> DebugStartAsync(string source, string symbol, string timeframe,
        DateTime from, DateTime to, IReadOnlyList<Breakpoint> breakpoints,
        Dictionary<string, string> @params, double initialBalance, double spreadPoints)
    {
        // Starts a session from the source plus the initial breakpoint list. The step, run-to,
        // restart, eval, breakpoint and stop calls below each take a session id string instead of
        // this method's arguments.
        using var http = NewClient();
        var resp = await http.PostAsJsonAsync("/api/ea/debug/start", new
        {
            source, symbol, timeframe, from, to, breakpoints,
            @params, initialBalance, spreadPoints,
        });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Debug start failed"));
        return await resp.Content.ReadFromJsonAsync<DebugState>() ?? throw new Exception("Empty debug response");
    }

    /// <summary>
    /// Advance the active debug session using the given step <paramref name="mode"/>.
    /// </summary>
    public async Task<DebugState> DebugStepAsync(string sessionId, string mode)
    {
        using var http = NewClient();
        // mode is forwarded unchecked as a string field; this client does no validation of it.
        var resp = await http.PostAsJsonAsync($"/api/ea/debug/{sessionId}/step", new { mode });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Step failed"));
        return await resp.Content.ReadFromJsonAsync<DebugState>() ?? throw new Exception("Empty debug response");
    }

    /// <summary>Run until a specific source line (Run-to-cursor).</summary>
    public async Task<DebugState> DebugRunToAsync(string sessionId, int line)
    {
        using var http = NewClient();
        // line is sent as an integer field named line, with no range check on this side.
        var resp = await http.PostAsJsonAsync($"/api/ea/debug/{sessionId}/run-to", new { line });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Run-to-cursor failed"));
        return await resp.Content.ReadFromJsonAsync<DebugState>() ?? throw new Exception("Empty debug response");
    }

    /// <summary>
    /// Restarts an existing debug session.
    /// </summary>
    public async Task<DebugState> DebugRestartAsync(string sessionId)
    {
        using var http = NewClient();
        var resp = await http.PostAsync($"/api/ea/debug/{sessionId}/restart", content: null);
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Restart failed"));
        return await resp.Content.ReadFromJsonAsync<DebugState>() ?? throw new Exception("Empty debug response");
    }

    /// <summary>
    /// Debug Console evaluate: evaluates <paramref name="expr"/> in the
    /// given stack <paramref name="frame"/> of the session.
    /// </summary>
    public async Task<DebugEvalResult> DebugEvalAsync(string sessionId, string expr, int frame)
    {
        using var http = NewClient();
        // As with compile, evaluation failures return a result with Ok false instead of throwing,
        // so a bad console expression needs no catch. frame picks which stack frame the expression
        // is evaluated against.
        var resp = await http.PostAsJsonAsync($"/api/ea/debug/{sessionId}/eval", new { expr, frame });
        if (!resp.IsSuccessStatusCode)
        {
            return new DebugEvalResult { Ok = false, Error = await ExtractErrorAsync(resp, "eval failed") };
        }
        return await resp.Content.ReadFromJsonAsync<DebugEvalResult>()
            ?? new DebugEvalResult { Ok = false, Error = "empty eval response" };
    }

    /// <summary>
    /// Syncs the breakpoint set to the backend without advancing the
    /// session.
    /// </summary>
    public async Task<DebugState> DebugBreakpointsAsync(string sessionId, IReadOnlyList<Breakpoint> breakpoints)
    {
        using var http = NewClient();
        // Sends whatever list it is given as the breakpoints field and returns the resulting
        // DebugState.
        var resp = await http.PostAsJsonAsync($"/api/ea/debug/{sessionId}/breakpoints", new { breakpoints });
        if (!resp.IsSuccessStatusCode)
            throw new Exception(await ExtractErrorAsync(resp, "Breakpoint sync failed"));
        return await resp.Content.ReadFromJsonAsync<DebugState>() ?? throw new Exception("Empty debug response");
    }

    /// <summary>Best-effort cleanup of a paused session (e.g. when the user abandons mid-debug).</summary>
    public async Task DebugStopAsync(string sessionId)
    {
        using var http = NewClient();
        // Network exceptions are swallowed and the response status is never checked, so this
        // method does not report any failure to its caller.
        try { await http.PostAsync($"/api/ea/debug/{sessionId}/stop", content: null); }
        catch { /* ignore — server already disposed or unreachable */ }
    }
}
