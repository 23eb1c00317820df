using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Tests.Accounts;

[Collection("accounts")]
public class GoogleSignInTests(AccountsFixture fx)
{
    /// <summary>Runs the round trip through the stand-in, where the user picks the account of the e-mail address.</summary>
    private async Task<HttpResponseMessage> SignInAsync(string email, string query)
    {
        // The fixture client keeps cookies and does not follow redirects, so each hop's Location
        // can be checked and the cookies set at the challenge come back on the callback.
        var client = fx.Client();
        var challenge = await client.GetAsync("/Account/Google" + query);
        Assert.StartsWith(ApiFixture.StubUrl + "/google/authorize", challenge.Headers.Location!.ToString());
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = await browser.GetAsync(challenge.Headers.Location + "&login_hint=" + Uri.EscapeDataString(email));
        var callback = await client.GetAsync(back.Headers.Location!.PathAndQuery);
        Assert.StartsWith("/Account/Google/response", callback.Headers.Location!.OriginalString);
        var responseUrl = callback.Headers.Location.OriginalString;
        // The final request follows the callback's redirect, adding showData=true when the
        // original query named it, so that step answers JSON instead of a redirect.
        return await client.GetAsync(query.Contains("showData") ? responseUrl + (responseUrl.Contains('?') ? "&" : "?") + "showData=true" : responseUrl);
    }

    [Fact]
    public async Task GoogleSignInCreatesThePlayerAndRedirectsWithTokens()
    {
        var email = $"g{Guid.NewGuid():N}@example.com";
        var redirect = await SignInAsync(email, "?redirectUri=" + Uri.EscapeDataString("aldeno://auth/done"));

        var location = redirect.Headers.Location!.OriginalString;
        Assert.StartsWith("aldeno://auth/done#PlayerId=", location);
        // Splits the fragment into name/value pairs and URL-decodes each value; e.g.
        // "PlayerId=7&Email=a%40b" gives PlayerId "7" and Email "a@b".
        var fragment = location[(location.IndexOf('#') + 1)..].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
        Assert.Equal(email, fragment["Email"]);
        Assert.Equal($"Done: {fragment["PlayerId"]}", await fx.Client(fragment["Token"]).GetFromJsonAsync<string>("/Test/bot"));
        await using (var db = ApiFixture.Db())
        {
            var player = await db.Players.Include(p => p.Images).SingleAsync(p => p.Email == email);
            Assert.Equal(fragment["PlayerId"], player.Id.ToString());
            // The Google picture became the avatar.
            var avatar = Assert.Single(player.Images, i => i.Type == ImageType.Avatar);
            Assert.True(File.Exists(Path.Combine(fx.ImagesPath, avatar.Name + ".png")));
        }

        // Signing in again finds the player; showData answers JSON.
        var again = await SignInAsync(email, "?showData=true");
        var json = await again.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(fragment["PlayerId"], json!["playerId"]!.ToString());
    }

    [Fact]
    public async Task ForeignRedirectsFallBackAndARemovedAccountGetsTheErrorFragment()
    {
        var email = $"g{Guid.NewGuid():N}@example.com";
        var foreign = await SignInAsync(email, "?redirectUri=" + Uri.EscapeDataString("https://evil.example/steal"));
        Assert.StartsWith("aldeno://auth#PlayerId=", foreign.Headers.Location!.OriginalString);

        await using (var db = ApiFixture.Db())
        {
            // The removal request is matched by e-mail address alone, so the next sign-in of this
            // address is refused.
            db.AccountRemovalRequests.Add(new AccountRemovalRequestModel { Email = email, CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        var removed = await SignInAsync(email, "?redirectUri=" + Uri.EscapeDataString("/after-login"));
        // The error fragment carries the numeric value of AccountRemoved, and every other field is
        // present but empty.
        Assert.Equal($"/after-login#ErrorCode={(int)ErrorCode.AccountRemoved}&PlayerId=&Name=&Email=&Token=&RefreshToken=",
            removed.Headers.Location!.OriginalString);
        var dataResponse = await SignInAsync(email, "?showData=true");
        Assert.Equal(HttpStatusCode.Forbidden, dataResponse.StatusCode);
    }
}
