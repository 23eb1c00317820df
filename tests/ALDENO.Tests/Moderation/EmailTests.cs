/*
 * Covers email preferences from two sides: a signed-in player reading and switching topics under
 * /me, and an anonymous caller using the preferences token stored in the database. Player creates
 * players through PlayerSeed with an address built from the name, a verified flag and the language
 * "de". The token test calls /me/email-preferences first, after which exactly one token row exists
 * for the player. The verification test reads the mails the API wrote as .eml files into the
 * fixture's mail directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.Tests.Messages;
using ALDENO.Tests.Players;

namespace ALDENO.Tests.Moderation;

[Collection("bearer")]
public class EmailTests(BearerApi api)
{
    private static Task<PlayerModel> Player(bool verified = true) =>
        PlayerSeed.AddAsync(p => (p.Email, p.IsEmailVerified, p.LanguageCode) = ($"{p.Name}@example.org", verified, "de"));

    /// <summary>
    /// Takes the one topic entry with the given name and returns its enabled flag; Single throws if
    /// the topic is missing or listed twice.
    /// </summary>
    private static bool? Enabled(JsonObject preferences, string topic) =>
        (bool?)preferences["topics"]!.AsArray().Single(t => (string)t!["topic"]! == topic)!["enabled"];

    private static async Task<JsonObject> Patch(HttpClient client, string url, object body) =>
        (await (await client.PatchAsJsonAsync(url, body)).Content.ReadFromJsonAsync<JsonObject>())!;

    [Fact]
    public async Task MyPreferencesAreReadAndSwitched()
    {
        var player = await Player();
        var client = api.Client(player.Id);
        var mine = (await client.GetFromJsonAsync<JsonObject>("/me/email-preferences"))!;
        Assert.Equal((player.Email, true, true), ((string)mine["email"]!, Enabled(mine, "News"), (bool)mine["emailVerified"]!));

        var changed = await Patch(client, "/me/email-preferences", new { topics = new[] { new { topic = "News", enabled = false } } });
        // Switching News off leaves Games enabled, so a patch changes only the topics it names.
        Assert.Equal((false, true), (Enabled(changed, "News"), Enabled(changed, "Games")));

        async Task<HttpStatusCode> Switch(HttpClient c, string topic, bool enabled) =>
            (await c.PatchAsJsonAsync("/me/email-preferences", new { topics = new[] { new { topic, enabled } } })).StatusCode;
        // Security cannot be switched off, an unverified player cannot switch News on (both 400),
        // and a player seeded without an address gets 404 on reading.
        Assert.Equal(HttpStatusCode.BadRequest, await Switch(client, "Security", false));
        Assert.Equal(HttpStatusCode.BadRequest, await Switch(api.Client((await Player(false)).Id), "News", true));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client((await PlayerSeed.AddAsync()).Id).GetAsync("/me/email-preferences")).StatusCode);
    }

    [Fact]
    public async Task TokenReadsSwitchesAndUnsubscribesWithoutSignIn()
    {
        var player = await Player();
        // The response is ignored; this call is made so that the token row read below exists.
        await api.Client(player.Id).GetAsync("/me/email-preferences");
        await using var db = ApiFixture.Db();
        var token = await db.Set<EmailPreferencesTokenModel>().Where(t => t.PlayerId == player.Id).Select(t => t.Token).SingleAsync();
        var anonymous = api.Client();

        var landing = await anonymous.GetAsync($"/email/unsubscribe?token={token}&topic=Games");
        Assert.Equal(HttpStatusCode.Redirect, landing.StatusCode);
        // A GET on unsubscribe changes nothing and redirects to the settings page in the player's
        // language, carrying the token and topic.
        Assert.EndsWith($"/de/settings/email?token={token}&topic=Games", landing.Headers.Location!.ToString());
        var read = (await anonymous.GetFromJsonAsync<JsonObject>($"/email/preferences?token={token}"))!;
        // The address is masked as its first character, "***" and the domain.
        Assert.Equal((true, player.Email![0] + "***@example.org"), (Enabled(read, "Games"), (string)read["email"]!));

        // Posting the unsubscribe twice leaves Games off both times, so repeating it is harmless.
        for (var i = 0; i < 2; i++)
        {
            var off = await anonymous.PostAsync($"/email/unsubscribe?token={token}&topic=Games", null);
            Assert.False(Enabled((await off.Content.ReadFromJsonAsync<JsonObject>())!, "Games"));
        }
        var back = await Patch(anonymous, "/email/preferences", new { token, topics = new[] { new { topic = "Games", enabled = true } } });
        Assert.True(Enabled(back, "Games"));

        // A missing topic or an unknown token gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsync($"/email/unsubscribe?token={token}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.PostAsync("/email/unsubscribe?token=nope&topic=Games", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.GetAsync("/email/preferences?token=nope")).StatusCode);
    }

    [Fact]
    public async Task VerificationMailCarriesTheLinkWithANewToken()
    {
        var player = await Player(false);
        Assert.Equal(HttpStatusCode.NoContent, (await api.Client(player.Id).PostAsync("/me/email/verification", null)).StatusCode);
        await using var db = ApiFixture.Db();
        var token = await db.Set<EmailVerificationTokenModel>().Where(t => t.PlayerId == player.Id).Select(t => t.Token).SingleAsync();
        // Quoted-printable soft line breaks "=\r\n" are removed and "=3D" turned back into "=", so
        // the link with its query string matches as plain text; the mail is chosen by its To
        // header.
        var mail = Directory.GetFiles(api.MailDirectory, "*.eml").Select(File.ReadAllText)
            .Select(m => m.Replace("=\r\n", "").Replace("=3D", "=")).Single(m => m.Contains($"To: {player.Email}"));
        Assert.Contains($"http://localhost:3000/confirm-email?token={token}", mail);

        // Without an address the answer is the same.
        Assert.Equal(HttpStatusCode.NoContent, (await api.Client((await PlayerSeed.AddAsync()).Id).PostAsync("/me/email/verification", null)).StatusCode);
    }
}
