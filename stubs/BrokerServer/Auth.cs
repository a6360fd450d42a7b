// Part of the stand-in for the broker's backend: sign-in, sign-out and the token check on requests and hubs.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace BrokerServer;

/// <summary>
/// Signs a request in by the token Broker.SignIn handed out: the Bearer header, or the hubs'
/// access_token query. The login becomes the user's NameIdentifier (and so the hubs' user id).
/// </summary>
public class TokenAuthHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, Broker broker)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string Name = "Bearer";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string header = Request.Headers.Authorization.ToString();
        string? token = header.StartsWith("Bearer ") ? header[7..] : Request.Query["access_token"];
        if (token is null || broker.LoginOf(token) is not long login) return Task.FromResult(AuthenticateResult.NoResult());
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, login.ToString())], Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Name)));
    }
}

public record LoginRequest(long Login, string Password, string Server);
public record LogoutRequest(string RefreshToken);

public static class AuthEndpoints
{
    /// <summary>The login whose token signed this request in.</summary>
    public static long Login(this ClaimsPrincipal user) => long.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public static void MapAuthEndpoints(this WebApplication app)
    {
        app.MapPost("/api/auth/login", (LoginRequest req, Broker broker) =>
            broker.SignIn(req.Login, req.Password) is { } tokens
                ? Results.Ok(tokens)
                : Results.Json(new { message = "Invalid login or password" }, statusCode: 401)).AllowAnonymous();
        app.MapPost("/api/auth/logout", (LogoutRequest req, Broker broker) => broker.SignOut(req.RefreshToken));
    }
}
