/*
 * Runs the whole OpenID Connect sign-in against the in-process host. A browser client goes to
 * authorize and is sent on to the login page. It comes back through the login callback with a
 * login code written straight into the database, and is then redirected to the client with an
 * authorization code. A fresh client trades that code for tokens at the token endpoint, proving
 * the PKCE verifier. The helpers are meant to run in the order StartAsync, SeedLoginCodeAsync,
 * CallbackAsync, TokenAsync, reusing one browser client so its sign-in session carries from the
 * callback to the later authorize calls.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tests.Accounts;

/// <summary>
/// Tests in one xUnit collection run one after another and share the accounts fixture.
/// </summary>
[Collection("accounts")]
public class OpenIdServerTests(AccountsFixture fx)
{
    /// <summary>
    /// The same verifier is hashed into the challenge and later sent with the code, so both must
    /// stay equal or the token exchange fails. At 51 characters it sits inside the 43 to 128 that
    /// PKCE allows.
    /// </summary>
    private const string Verifier = "test-verifier-0123456789-abcdefghijklmnopqrstuvwxyz";

    private static string AuthorizeUrl()
    {
        // S256 challenge: the SHA-256 of the ASCII verifier, Base64 encoded and made URL-safe by
        // dropping '=' padding and mapping '+' to '-' and '/' to '_'. The 32-byte hash gives 44
        // Base64 characters, 43 after trimming.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Asks for the code flow with offline_access, which is what lets the tests later use a
        // refresh token. The state value must come back unchanged on the redirect to the client.
        return QueryHelpers.AddQueryString("/connect/authorize", new Dictionary<string, string?>
        {
            ["client_id"] = AccountsFixture.ClientId, ["redirect_uri"] = AccountsFixture.ClientRedirect, ["response_type"] = "code",
            ["scope"] = "openid profile email offline_access", ["code_challenge"] = challenge, ["code_challenge_method"] = "S256",
            ["state"] = "client-state",
        });
    }

    /// <summary>
    /// Writes a login code straight into the database with a five-minute expiry, so the callback
    /// can redeem it without going through the login page. The "N" format gives 32 hex digits with
    /// no hyphens.
    /// </summary>
    private static async Task<string> SeedLoginCodeAsync(int playerId)
    {
        var code = Guid.NewGuid().ToString("N");
        await using var db = ApiFixture.Db();
        db.Set<LoginCodeModel>().Add(new LoginCodeModel { Code = code, PlayerId = playerId, Expires = DateTime.UtcNow.AddMinutes(5) });
        await db.SaveChangesAsync();
        return code;
    }

    /// <summary>authorize → login page: the return URL and the state the login page is given.</summary>
    private static async Task<(string ReturnUrl, string State)> StartAsync(HttpClient browser)
    {
        // Without a session, authorize answers with a redirect, which is read from the Location
        // header rather than followed.
        var toLogin = await browser.GetAsync(AuthorizeUrl());
        var location = toLogin.Headers.Location!.ToString();
        Assert.StartsWith(AccountsFixture.LoginPage + "?", location);
        var query = QueryHelpers.ParseQuery(new Uri(location).Query);
        // The callback must echo both values back unchanged, or it refuses the request.
        return (query["returnUrl"]!, query["state"]!);
    }

    private static Task<HttpResponseMessage> CallbackAsync(HttpClient browser, string code, string returnUrl, string state) =>
        browser.GetAsync(QueryHelpers.AddQueryString("/connect/login-callback",
            new Dictionary<string, string?> { ["code"] = code, ["returnUrl"] = returnUrl, ["state"] = state }));

    /// <summary>
    /// Append returns a new sequence with client_id added and leaves the caller's dictionary as it
    /// was.
    /// </summary>
    private static Task<HttpResponseMessage> TokenAsync(HttpClient client, Dictionary<string, string> form) =>
        client.PostAsync("/connect/token", new FormUrlEncodedContent(form.Append(new("client_id", AccountsFixture.ClientId))));

    [Fact]
    public async Task AuthorizationCodeFlowGivesTokensTheApiAccepts()
    {
        // The Admin role is seeded so the later role-probe call can pass.
        var player = await AccountsFixture.SeedPlayerAsync(roles: Role.Admin);
        var browser = fx.Client();
        var (returnUrl, state) = await StartAsync(browser);
        var code = await SeedLoginCodeAsync(player.Id);
        var signedIn = await CallbackAsync(browser, code, returnUrl, state);
        // The return URL is relative, so it is compared with OriginalString.
        Assert.Equal(returnUrl, signedIn.Headers.Location!.OriginalString);

        // With the session cookie now set, replaying the return URL lets authorize issue a code
        // and send it to the client's redirect URI.
        var toClient = await browser.GetAsync(returnUrl);
        var redirect = toClient.Headers.Location!.ToString();
        Assert.StartsWith(AccountsFixture.ClientRedirect + "?", redirect);
        var query = QueryHelpers.ParseQuery(new Uri(redirect).Query);
        Assert.Equal("client-state", query["state"]);

        // The redirect_uri must equal the one given to authorize, and the verifier must hash to
        // the challenge.
        var tokens = await (await TokenAsync(fx.Client(), new()
        {
            ["grant_type"] = "authorization_code", ["code"] = query["code"]!, ["code_verifier"] = Verifier,
            ["redirect_uri"] = AccountsFixture.ClientRedirect,
        })).Content.ReadFromJsonAsync<JsonObject>();
        var accessToken = (string)tokens!["access_token"]!;

        var userInfo = await fx.Client(accessToken).GetFromJsonAsync<JsonObject>("/connect/userinfo");
        // sub carries the player id as a string; role carries the stored role name.
        Assert.Equal((player.Id.ToString(), player.Email, "Admin"), ((string?)userInfo!["sub"], (string?)userInfo["email"], (string?)userInfo["role"]));
        // The API's bearer check takes the server's access tokens: the player and the roles reach the controllers.
        Assert.Equal($"Done: {player.Id}", await fx.Client(accessToken).GetFromJsonAsync<string>("/Test/bot"));
        Assert.Equal("admin", await fx.Client(accessToken).GetFromJsonAsync<string>("/role-probe"));

        // The refresh grant works only because offline_access was requested.
        var refreshed = await TokenAsync(fx.Client(), new() { ["grant_type"] = "refresh_token", ["refresh_token"] = (string)tokens["refresh_token"]! });
        Assert.NotNull((await refreshed.Content.ReadFromJsonAsync<JsonObject>())!["access_token"]);

        // Logout ends the session: authorize sends the browser to the login page again.
        var logout = await browser.GetAsync("/connect/logout");
        Assert.Equal("/", logout.Headers.Location!.OriginalString);
        // Replaying the same return URL now lands on the login page, which shows the session is
        // gone.
        Assert.StartsWith(AccountsFixture.LoginPage, (await browser.GetAsync(returnUrl)).Headers.Location!.ToString());
    }

    [Fact]
    public async Task LoginCallbackRefusesBadStateForeignReturnUrlsAndUsedCodes()
    {
        var player = await AccountsFixture.SeedPlayerAsync();
        var browser = fx.Client();
        var (returnUrl, state) = await StartAsync(browser);
        var code = await SeedLoginCodeAsync(player.Id);

        // A state with one character changed is refused, and so is a return URL that points to an
        // API route instead of authorize.
        Assert.Equal(HttpStatusCode.BadRequest, (await CallbackAsync(browser, code, returnUrl, state + "x")).StatusCode);
        (returnUrl, state) = await StartAsync(browser);
        Assert.Equal(HttpStatusCode.BadRequest, (await CallbackAsync(browser, code, "/Account/authenticate", state)).StatusCode);

        (returnUrl, state) = await StartAsync(browser);
        // The two refused calls did not use up the code: it still signs this browser in.
        Assert.Equal(returnUrl, (await CallbackAsync(browser, code, returnUrl, state)).Headers.Location!.OriginalString);
        // The code was used up: another browser is sent back to the login page.
        var other = fx.Client();
        (returnUrl, state) = await StartAsync(other);
        var reused = await CallbackAsync(other, code, returnUrl, state);
        // A reused code is not a hard error: the browser is sent back to the login page.
        Assert.StartsWith(AccountsFixture.LoginPage, reused.Headers.Location!.ToString());
    }

    [Fact]
    public async Task RemovedPlayerIsRefusedAtTokenAndUserInfo()
    {
        var player = await AccountsFixture.SeedPlayerAsync();
        var browser = fx.Client();
        var (returnUrl, state) = await StartAsync(browser);
        await CallbackAsync(browser, await SeedLoginCodeAsync(player.Id), returnUrl, state);
        var redirect = (await browser.GetAsync(returnUrl)).Headers.Location!.ToString();
        var tokens = await (await TokenAsync(fx.Client(), new()
        {
            ["grant_type"] = "authorization_code", ["code"] = QueryHelpers.ParseQuery(new Uri(redirect).Query)["code"]!,
            ["code_verifier"] = Verifier, ["redirect_uri"] = AccountsFixture.ClientRedirect,
        })).Content.ReadFromJsonAsync<JsonObject>();

        await using (var db = ApiFixture.Db())
        {
            // A removal request is keyed only by the player's email.
            db.AccountRemovalRequests.Add(new AccountRemovalRequestModel { Email = player.Email!, CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        var refresh = await TokenAsync(fx.Client(), new() { ["grant_type"] = "refresh_token", ["refresh_token"] = (string)tokens!["refresh_token"]! });
        // The refresh token is refused once the request exists, although it has not expired.
        Assert.Equal("invalid_grant", (string?)(await refresh.Content.ReadFromJsonAsync<JsonObject>())!["error"]);
        var userInfo = await fx.Client((string)tokens["access_token"]!).GetAsync("/connect/userinfo");
        // The unexpired access token is refused too.
        Assert.Equal(HttpStatusCode.Unauthorized, userInfo.StatusCode);
        // The open session yields no new code either.
        Assert.Contains("error=access_denied", (await browser.GetAsync(returnUrl)).Headers.Location!.ToString());
    }
}
