// Part of the Jellyfin server stand-in: Jellyfin's token authentication, reduced to the fixed
// tokens of users.json.
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Jellyfin.Server;

/// <summary>
/// Signs a request in from <c>Authorization: MediaBrowser Token="…", DeviceId="…", …</c> or <c>X-Emby-Token</c>.
/// </summary>
public class TokenAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    List<StubUser> users)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    /// <summary>The scheme's name.</summary>
    public const string SchemeName = "MediaBrowser";

    /// <summary>The claim Jellyfin puts the user's id in.</summary>
    public const string UserIdClaim = "Jellyfin-UserId";

    /// <summary>The claim for the DeviceId of the authorization header.</summary>
    public const string DeviceIdClaim = "Jellyfin-DeviceId";

    /// <summary>The claim for the Device of the authorization header.</summary>
    public const string DeviceClaim = "Jellyfin-Device";

    /// <inheritdoc />
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        var fields = header.StartsWith(SchemeName + " ", StringComparison.OrdinalIgnoreCase)
            ? Regex.Matches(header, "(\\w+)=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value)
            : [];
        var token = fields.GetValueOrDefault("Token") ?? Request.Headers["X-Emby-Token"].ToString();
        var user = users.FirstOrDefault(u => token.Length > 0 && u.Token == token);
        if (user is null)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, user.Name),
            new(UserIdClaim, user.Id.ToString("N")),
            new(ClaimTypes.Role, user.IsAdministrator ? "Administrator" : "User"),
        };
        foreach (var (field, claim) in new[] { ("DeviceId", DeviceIdClaim), ("Device", DeviceClaim) })
        {
            if (fields.TryGetValue(field, out var value))
            {
                claims.Add(new(claim, value));
            }
        }

        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName)));
    }
}
