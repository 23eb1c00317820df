/*
 * Checks which role claims a signed-in player's JWT carries and whether each role set passes the
 * admin-only /role-probe route. ProbeAsync signs in, reads the roles from the token without
 * validating it, and returns the probe status with the sorted roles joined by commas.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using ALDENO.Types;

namespace ALDENO.Tests.Accounts;

[Collection("accounts")]
public class RoleTests(AccountsFixture fx)
{
    private async Task<(HttpStatusCode, string)> ProbeAsync(ALDENO.DataProviders.Models.PlayerModel player)
    {
        var token = (string)(await fx.SignInAsync(player))["jwtToken"]!;
        // Role claims may have the short "role" type or the long ClaimTypes.Role type, so both are
        // read. Order keeps the joined string stable.
        var roles = new JwtSecurityTokenHandler().ReadJwtToken(token).Claims
            .Where(c => c.Type is "role" or System.Security.Claims.ClaimTypes.Role).Select(c => c.Value).Order();
        return ((await fx.Client(token).GetAsync("/role-probe")).StatusCode, string.Join(',', roles));
    }

    [Fact]
    public async Task SuperAdminAndStoredAdminsPassAnAdminRouteOthersDoNot()
    {
        // A player with the super-admin Telegram id and no stored roles still gets Admin.
        var superAdmin = await AccountsFixture.SeedPlayerAsync(telegramUserId: AccountsFixture.SuperAdminTelegramId);
        Assert.Equal((HttpStatusCode.OK, "Admin"), await ProbeAsync(superAdmin));
        var storedAdmin = await AccountsFixture.SeedPlayerAsync(roles: [Role.Admin, Role.SupportAdmin]);
        Assert.Equal((HttpStatusCode.OK, "Admin,SupportAdmin"), await ProbeAsync(storedAdmin));
        // SupportAdmin alone does not pass; a player with no roles gets an empty role list.
        Assert.Equal((HttpStatusCode.Forbidden, "SupportAdmin"), await ProbeAsync(await AccountsFixture.SeedPlayerAsync(roles: Role.SupportAdmin)));
        Assert.Equal((HttpStatusCode.Forbidden, ""), await ProbeAsync(await AccountsFixture.SeedPlayerAsync()));
    }
}
