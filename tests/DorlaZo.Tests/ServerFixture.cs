using BrokerServer;
using DorlaZo.Desktop.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.Tests;

/// <summary>
/// Runs the stand-in broker (stubs/BrokerServer) in-process on a free loopback port, with an
/// ApiService and a connected SignalRService signed in on the demo account. Use it as
/// IClassFixture&lt;ServerFixture&gt;: each test class gets its own server and state.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication? _app;
    public string BaseUrl { get; private set; } = "";
    public Broker Broker => _app!.Services.GetRequiredService<Broker>();
    public ApiService Api { get; private set; } = new();
    public SignalRService SignalR { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = Program.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
        Api = await SignInAsync();
        SignalR = new SignalRService(Api);
        await SignalR.ConnectAsync();
    }

    /// <summary>A new ApiService pointed at this server and signed in.</summary>
    public async Task<ApiService> SignInAsync(long login = Broker.DemoLogin, string password = Broker.DemoPassword)
    {
        var api = new ApiService();
        api.SetBaseUrl(BaseUrl);
        await api.LoginAsync(login, password, "Demo");
        return api;
    }

    /// <summary>
    /// Runs `act` and waits (10 s at most) for the first event value that `match` accepts, e.g.
    /// <c>await ServerFixture.Next&lt;Order&gt;(h => s.OrderUpdated += h, h => s.OrderUpdated -= h, o => o.Lots == 1, () => ...)</c>.
    /// </summary>
    public static async Task<T> Next<T>(Action<Action<T>> add, Action<Action<T>> remove, Func<T, bool> match, Func<Task> act)
    {
        var seen = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<T> handler = v => { if (match(v)) seen.TrySetResult(v); };
        add(handler);
        try
        {
            await act();
            return await seen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { remove(handler); }
    }

    public async Task DisposeAsync()
    {
        await SignalR.DisconnectAsync();
        await _app!.StopAsync();
        await _app.DisposeAsync();
    }
}
