/*
 * Smoke tests against the shared api fixture for system endpoints: database status, the client
 * exception log, rank mapping, diagnostics, push delivery, language requests, robots and noindex
 * headers, swagger access, and idempotent replay. Results are checked in the responses, the test
 * database, the fixture's mail directory and the stub server's log of sent calls. Unique values
 * such as GUID-based messages, tokens and language names let each check find its own row, mail or
 * call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;

namespace ALDENO.Tests.Platform;

[Collection("api")]
public class PlatformTests(ApiFixture api)
{
    [Fact]
    public async Task SystemStatusReportsTheDatabase()
    {
        var status = await api.Client().GetFromJsonAsync<JsonObject>("/System/status");
        Assert.True((bool)status!["isDatabaseAvailable"]!);
    }

    [Fact]
    public async Task ClientExceptionIsStoredAndAMissingVersionRefused()
    {
        var message = "crash " + Guid.NewGuid();
        // Sent by player 77, with additionalInfo stored as compact JSON text.
        var stored = await api.Client(77).PostAsJsonAsync("/System/exception",
            new { message, appVersion = "2.4.1", additionalInfo = new { screen = "top" } });
        Assert.Equal(HttpStatusCode.OK, stored.StatusCode);
        await using (var db = ApiFixture.Db())
        {
            var log = await db.ClientExceptionLogs.SingleAsync(l => l.Message == message);
            Assert.Equal((77, "2.4.1", "{\"screen\":\"top\"}"), (log.UserId, log.AppVersion, log.AdditionalInfo));
        }

        // Without appVersion the request is refused with 400 and the errorCode VALIDATION_ERROR.
        var refused = await api.Client().PostAsJsonAsync("/System/exception", new { message });
        var error = await refused.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("VALIDATION_ERROR", (string)error!["errorCode"]!);
    }

    [Fact]
    public async Task RankMappingComesFromBotSettings()
    {
        var ranks = await api.Client().GetFromJsonAsync<JsonArray>("/System/ranksMapping");
        Assert.Contains(ranks!, r => (string)r!["rank"]! == "Expert" && (int)r["rating"]! == 1600);
    }

    [Fact]
    public async Task DiagnosticsAnswer()
    {
        // /Test/bot answers with the caller's player id, and /Test/Unauthorized gives 401 even to
        // a signed-in client.
        Assert.Equal("Done: 12", await api.Client(12).GetFromJsonAsync<string>("/Test/bot"));
        Assert.Equal("http://localhost/Test/address", await api.Client().GetFromJsonAsync<string>("/Test/address"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Client(12).GetAsync("/Test/Unauthorized")).StatusCode);
    }

    [Fact]
    public async Task PushReachesFirebase()
    {
        var token = "device-" + Guid.NewGuid();
        var response = await api.Client().PostAsync($"/Push/send?title=Hi&body=Game%20confirmed&pushType=Game&token={token}", null);
        var name = await response.Content.ReadFromJsonAsync<string>();
        // The push endpoint returns a message name under the test project's messages path.
        Assert.StartsWith("projects/aldeno-test/messages/", name);

        var sent = await new HttpClient().GetFromJsonAsync<JsonArray>($"{ApiFixture.StubUrl}/sent?host=fcm");
        // The unique device token picks this push out of the stub's fcm log.
        var message = sent!.Single(s => (string?)s!["body"]!["message"]!["token"] == token)!["body"]!["message"]!;
        Assert.Equal(("Hi", "Game"), ((string)message["notification"]!["title"]!, (string)message["data"]!["pushType"]!));
    }

    [Fact]
    public async Task LanguageRequestIsStoredAndMailed()
    {
        var language = "Klingon " + Guid.NewGuid().ToString("N")[..8];
        var client = api.Client(5);
        // The two headers are stored joined by a space as the client, "Android 2.4.1".
        client.DefaultRequestHeaders.Add("X-Client-App", "Android");
        client.DefaultRequestHeaders.Add("X-Client-Version", "2.4.1");
        var response = await client.PostAsJsonAsync("/languages/requests", new { language, canHelpTranslate = true });
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);

        await using var db = ApiFixture.Db();
        var stored = await db.LanguageRequests.SingleAsync(r => r.Language == language);
        Assert.Equal((5, "Android 2.4.1", true), (stored.PlayerId, stored.Client, stored.CanHelpTranslate));
        // Some mail file in the directory contains the requested language name.
        Assert.Contains(Directory.GetFiles(api.MailDirectory), f => File.ReadAllText(f).Contains(language));
    }

    [Fact]
    public async Task RobotsAndNoIndexOutsideProduction()
    {
        var robots = await api.Client().GetAsync("/robots.txt");
        // Outside production, robots.txt allows everything while responses carry a noindex,
        // nofollow header.
        Assert.Equal("User-agent: *\nAllow: /\n", await robots.Content.ReadAsStringAsync());
        var status = await api.Client().GetAsync("/System/status");
        Assert.Equal("noindex, nofollow", status.Headers.GetValues("X-Robots-Tag").Single());
    }

    [Fact]
    public async Task SwaggerIsClosedToAddressesOutsideTheAllowedNetworks()
    {
        // The test server gives requests no remote address, which no network contains.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client().GetAsync("/swagger/v1/swagger.json")).StatusCode);
    }

    [Fact]
    public async Task IdempotentPostIsReplayedAndAReusedKeyRefused()
    {
        // All three posts below reuse this key.
        var key = Guid.NewGuid().ToString("N");
        var language = "Elvish " + key[..8];
        async Task<HttpResponseMessage> Post(string lang)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/languages/requests") { Content = JsonContent.Create(new { language = lang }) };
            request.Headers.Add("Idempotency-Key", key);
            return await api.Client(8).SendAsync(request);
        }

        // The first post is not marked replayed; the same body again returns 204 with
        // Idempotency-Replayed "true", a different body under the same key gives 422, and only one
        // row is stored.
        Assert.False((await Post(language)).Headers.Contains("Idempotency-Replayed"));
        var replay = await Post(language);
        Assert.Equal((HttpStatusCode.NoContent, "true"), (replay.StatusCode, replay.Headers.GetValues("Idempotency-Replayed").Single()));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Post(language + "!")).StatusCode);
        await using var db = ApiFixture.Db();
        Assert.Equal(1, await db.LanguageRequests.CountAsync(r => r.Language == language));
    }
}
