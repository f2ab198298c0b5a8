// Stand-in for the host's sign-in: it trusts the caller's headers, so it serves tests and local runs only.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace SilverChat.Host;

/// <summary>
/// Signs a request in as the user named by X-User-Id, with X-Chat-Username as the chat_username
/// claim and X-User-Name as the name; without X-User-Id the request stays anonymous.
/// </summary>
public sealed class HeaderAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Headers";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Guid.TryParse(Request.Headers["X-User-Id"], out var userId))
            return Task.FromResult(AuthenticateResult.NoResult());

        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, userId.ToString()) };
        if (Request.Headers["X-Chat-Username"] is [{ } username])
            claims.Add(new Claim("chat_username", username));
        if (Request.Headers["X-User-Name"] is [{ } name])
            claims.Add(new Claim(ClaimTypes.Name, name));

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}
