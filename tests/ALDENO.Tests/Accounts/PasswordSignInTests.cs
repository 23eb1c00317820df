/*
 * Tests sign-in and token handling under /Account: password and Telegram sign-in, rotating refresh
 * tokens, revocation, removal requests, and the stored app version and location. fx.SignInAsync
 * gives a signed-in JSON body. PostAsync returns the raw status with the parsed JSON body so error
 * codes can be compared. Each test seeds its own player and sends the jwtToken as a bearer through
 * fx.Client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests.Accounts;

[Collection("accounts")]
public class PasswordSignInTests(AccountsFixture fx)
{
    /// <summary>
    /// Sends a JSON body, or none when body is null. The reply is parsed only when it starts with
    /// '{'; bare strings and empty bodies give null instead of a parse error.
    /// </summary>
    private static async Task<(HttpStatusCode, JsonObject?)> PostAsync(HttpClient client, string url, object? body = null)
    {
        var response = await client.PostAsync(url, body is null ? null : JsonContent.Create(body));
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.StartsWith('{') ? JsonNode.Parse(text)!.AsObject() : null);
    }

    [Fact]
    public async Task PasswordSignInGivesTokensAndAWrongPasswordIsRefused()
    {
        var player = await AccountsFixture.SeedPlayerAsync();
        var signedIn = await fx.SignInAsync(player);
        Assert.Equal(player.Id, (int)signedIn["playerId"]!);
        Assert.Equal(player.Email, (string)signedIn["profile"]!["email"]!);
        var me = await fx.Client((string)signedIn["jwtToken"]!).GetFromJsonAsync<string>("/Test/bot");
        Assert.Equal($"Done: {player.Id}", me);

        // A wrong password and an unknown email both get the same 400 with AuthenticationFailed.
        foreach (var (email, password) in new[] { (player.Email, "wrong"), ("nobody-" + player.Email, "pa55word") })
        {
            var (status, error) = await PostAsync(fx.Client(), "/Account/authenticate", new { email, password });
            Assert.Equal((HttpStatusCode.BadRequest, "AuthenticationFailed"), (status, (string?)error!["errorCode"]));
        }
    }

    [Fact]
    public async Task RefreshRotatesTheTokenSavesTheVersionAndRevokedTokensAreDead()
    {
        var player = await AccountsFixture.SeedPlayerAsync();
        var signedIn = await fx.SignInAsync(player);
        // The token is escaped because it travels in the query string, so any reserved characters
        // reach the server unchanged.
        var first = Uri.EscapeDataString((string)signedIn["refreshToken"]!);

        // The version query value is saved on the player and stored as a System.Version, so
        // "2.7.1" reads back as Version(2, 7, 1).
        var (status, refreshed) = await PostAsync(fx.Client(), $"/Account/refresh-token?refreshToken={first}&version=2.7.1");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("2.7.1", (string)refreshed!["profile"]!["version"]!);
        await using (var db = ApiFixture.Db())
        {
            Assert.Equal(new Version(2, 7, 1), (await db.Players.SingleAsync(p => p.Id == player.Id)).Version);
        }

        // The used token is rotated away.
        var (reused, error) = await PostAsync(fx.Client(), $"/Account/refresh-token?refreshToken={first}");
        // Refreshing rotates the token: the first one is now refused with 401 InvalidToken.
        Assert.Equal((HttpStatusCode.Unauthorized, "InvalidToken"), (reused, (string?)error!["errorCode"]));

        var second = Uri.EscapeDataString((string)refreshed["refreshToken"]!);
        // This refresh sends no version, and the stored 2.7.1 is still reported.
        var (_, again) = await PostAsync(fx.Client(), $"/Account/refresh-token?refreshToken={second}");
        Assert.Equal("2.7.1", (string)again!["profile"]!["version"]!);

        var third = Uri.EscapeDataString((string)again["refreshToken"]!);
        var bearer = fx.Client((string)again["jwtToken"]!);
        // Revoking needs a bearer: without one the same call gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await fx.Client().PostAsync($"/Account/revoke-token?token={third}", null)).StatusCode);
        var revoked = await bearer.PostAsync($"/Account/revoke-token?token={third}", null);
        Assert.Equal("Token revoked", await revoked.Content.ReadFromJsonAsync<string>());
        var (twice, notFound) = await PostAsync(bearer, $"/Account/revoke-token?token={third}");
        // A second revoke of the same token answers 404 with TokenNotFound.
        Assert.Equal((HttpStatusCode.NotFound, "TokenNotFound"), (twice, (string?)notFound!["errorCode"]));
        // A revoked token can no longer refresh.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(fx.Client(), $"/Account/refresh-token?refreshToken={third}")).Item1);
    }

    [Fact]
    public async Task RemovalRequestEndsSignIn()
    {
        var player = await AccountsFixture.SeedPlayerAsync();
        var signedIn = await fx.SignInAsync(player);
        var bearer = fx.Client((string)signedIn["jwtToken"]!);

        // A repeated request is not an error: it returns AlreadyRequested.
        Assert.Equal("Requested", await (await bearer.DeleteAsync("/Account/request-remove?reason=moving")).Content.ReadFromJsonAsync<string>());
        Assert.Equal("AlreadyRequested", await (await bearer.DeleteAsync("/Account/request-remove?reason=again")).Content.ReadFromJsonAsync<string>());
        var anonymous = await fx.Client().DeleteAsync("/Account/request-remove?reason=x");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

        // The correct password now gets 403 AccountRemoved rather than AuthenticationFailed.
        var (status, error) = await PostAsync(fx.Client(), "/Account/authenticate", new { email = player.Email, password = "pa55word" });
        Assert.Equal((HttpStatusCode.Forbidden, "AccountRemoved"), (status, (string?)error!["errorCode"]));
        // The refresh tokens of the account were revoked with the request.
        var refresh = Uri.EscapeDataString((string)signedIn["refreshToken"]!);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(fx.Client(), $"/Account/refresh-token?refreshToken={refresh}")).Item1);
    }

    [Fact]
    public async Task TelegramTokenSignsInOnceTheBotLinkedIt()
    {
        var player = await AccountsFixture.SeedPlayerAsync();
        var token = Guid.NewGuid();
        await using (var db = ApiFixture.Db())
        {
            db.TelegramLoginTokens.Add(new TelegramLoginTokenModel { Token = token, CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // A token that no player is linked to yet gets 204 with no tokens.
        Assert.Equal(HttpStatusCode.NoContent, (await fx.Client().PostAsync($"/Account/Telegram?token={token}", null)).StatusCode);

        await using (var db = ApiFixture.Db())
        {
            // ExecuteUpdateAsync sets PlayerId straight in the database, as linking the token to a
            // player would.
            await db.TelegramLoginTokens.Where(t => t.Token == token).ExecuteUpdateAsync(s => s.SetProperty(t => t.PlayerId, player.Id));
        }
        var (status, signedIn) = await PostAsync(fx.Client(), $"/Account/Telegram?token={token}");
        Assert.Equal((HttpStatusCode.OK, player.Id), (status, (int)signedIn!["playerId"]!));
        Assert.False(string.IsNullOrEmpty((string?)signedIn["jwtToken"]));
    }

    [Fact]
    public async Task VersionAndLocationAreStored()
    {
        var player = await AccountsFixture.SeedPlayerAsync();
        var bearer = fx.Client((string)(await fx.SignInAsync(player))["jwtToken"]!);

        Assert.Equal(HttpStatusCode.OK, (await bearer.PatchAsync("/Account/version/3.0.4", null)).StatusCode);
        // Longitude is stored as the point's X and latitude as its Y.
        Assert.Equal(HttpStatusCode.OK, (await bearer.PatchAsync("/Account/location", JsonContent.Create(new { longitude = 30.31, latitude = 59.94 }))).StatusCode);

        await using var db = ApiFixture.Db();
        var stored = await db.Players.SingleAsync(p => p.Id == player.Id);
        Assert.Equal((new Version(3, 0, 4), 30.31, 59.94), (stored.Version, stored.Location!.X, stored.Location.Y));
    }
}
