// A stand-in for the broker's backend, which is not part of this repository: the REST API under
// /api and the SignalR hubs /hubs/quotes and /hubs/trading that the terminal's ApiService and
// SignalRService talk to. Its state lives in memory (Broker), seeded at start with a demo account
// (login 10001, password "demo") and a few FX symbols whose prices follow a random walk, PAMM
// funds, and copy-trading leaders (logins 20001-20003, password "leader"); every answer is
// computed from that state. It listens on http://localhost:5000 unless --urls says
// otherwise. Each area maps its endpoints through one extension method below.
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;

namespace BrokerServer;

public class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://localhost:5000");
        builder.Services.AddSingleton<Broker>();
        builder.Services.AddSingleton<EaStore>();
        builder.Services.AddHostedService<BrokerEvents>();
        builder.Services.AddSignalR();
        builder.Services.AddAuthentication(TokenAuthHandler.Name)
            .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, TokenAuthHandler>(TokenAuthHandler.Name, null);
        // Every endpoint needs the bearer token unless it says AllowAnonymous.
        builder.Services.AddAuthorizationBuilder()
            .SetFallbackPolicy(new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());

        var app = builder.Build();
        // Refusals thrown by the Broker come back as { message } (not found: 404; refused: 400).
        app.UseExceptionHandler(e => e.Run(async ctx =>
        {
            var ex = ctx.Features.Get<IExceptionHandlerFeature>()?.Error;
            ctx.Response.StatusCode = ex switch { KeyNotFoundException => 404, TradeException or ArgumentException => 400, _ => 500 };
            await ctx.Response.WriteAsJsonAsync(new { message = ex?.Message });
        }));
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapAuthEndpoints();
        app.MapTradingEndpoints();
        app.MapMarketEndpoints();
        app.MapEaEndpoints();
        app.MapHostedEaEndpoints();
        app.MapCustomIndicatorEndpoints();
        app.MapPammEndpoints();
        app.MapCopyTradingEndpoints();
        app.MapHub<QuotesHub>("/hubs/quotes");
        app.MapHub<TradingHub>("/hubs/trading");
        return app;
    }
}
