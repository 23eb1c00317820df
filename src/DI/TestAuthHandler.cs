using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using ALDENO.API.Configuration;

namespace ALDENO.API.DI;

/// <summary>
/// The "Test" environment's scheme: every request is authenticated. With TestAuth:IncludePlayerId the principal carries
/// the PlayerId of the "Authorization: Test {playerId}" header (and the roles of the "X-Test-Roles" header).
/// </summary>
public class TestAuthHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
    IConfiguration configuration) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var testAuth = configuration.GetSection("ALDENO:Testing:TestAuth").Get<TestAuthOptions>() ?? new TestAuthOptions();
        var identity = new ClaimsIdentity(Scheme.Name);
        var header = Request.Headers.Authorization.ToString();
        if (testAuth.IncludePlayerId && header.StartsWith("Test ", StringComparison.Ordinal))
        {
            identity.AddClaim(new Claim("PlayerId", header["Test ".Length..].Trim()));
            foreach (var role in Request.Headers["X-Test-Roles"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                identity.AddClaim(new Claim(ClaimTypes.Role, role.Trim()));
            }
        }
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
