/*
 * Exercises the /rttf endpoints that preview an RTTF profile, link it to a player, confirm it and
 * unlink it. It tests these under the rights of the owner, an Admin, the linker, a tournament
 * organizer and a third player. Links stay in the shared test database between runs, so each
 * linking test first frees its profile id with FreeAsync. Every call's status is checked together
 * with the errorCode of the JSON body. RttfRateLimitTests starts its own ApiFixture so that the
 * limit it triggers does not reach the other tests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests.Players;

/// <summary>RTTF profiles come from the stand-in's rttf-profiles.json.</summary>
[Collection("api")]
public class RttfTests(ApiFixture api)
{
    /// <summary>
    /// Unlike the Read in PlayersTests, an empty body is not mapped to null, so every call read
    /// here must answer with JSON.
    /// </summary>
    private static async Task<(HttpStatusCode, JsonNode?)> Read(HttpResponseMessage response) =>
        (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync()));

    /// <summary>Frees a stand-in profile from the players earlier runs linked it to.</summary>
    private static async Task FreeAsync(int rttfId)
    {
        await using var db = ApiFixture.Db();
        // ExecuteUpdateAsync clears RttfUserId on every matching player in one database update,
        // without loading them.
        await db.Players.Where(p => p.RttfUserId == rttfId).ExecuteUpdateAsync(s => s.SetProperty(p => p.RttfUserId, (int?)null));
    }

    [Fact]
    public async Task PreviewReadsTheProfilePage()
    {
        var client = api.Client(1);
        var (status, profile) = await Read(await client.GetAsync("/rttf/profile/1001"));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(("Иванов Иван", 512, "Москва", 1990),
            ((string)profile!["fio"]!, (int)profile["rating"]!, (string)profile["city"]!, (int)profile["born"]!));

        // 4242 gives 404 RttfProfileNotFound, while 1800 yields a profile that cannot be parsed
        // and gives 502 BadGateway.
        var (missing, error) = await Read(await client.GetAsync("/rttf/profile/4242"));
        Assert.Equal((HttpStatusCode.NotFound, "RttfProfileNotFound"), (missing, (string)error!["errorCode"]!));
        var (broken, parse) = await Read(await client.GetAsync("/rttf/profile/1800"));
        Assert.Equal((HttpStatusCode.BadGateway, "RttfParseFailed"), (broken, (string)parse!["errorCode"]!));
    }

    [Fact]
    public async Task LinkConfirmAndUnlinkByTheOwner()
    {
        await FreeAsync(1002);
        var player = await PlayerSeed.AddAsync();
        var client = api.Client(player.Id);

        // The owner links 1002 for themselves; the link starts unconfirmed, with isSelf true.
        var (linked, profile) = await Read(await client.PostAsJsonAsync($"/rttf/players/{player.Id}", new { rttfId = 1002 }));
        Assert.Equal(HttpStatusCode.OK, linked);
        Assert.Equal((1002, "Petrova Anna", false, true),
            ((int)profile!["rttfUserId"]!, (string)profile["rttfUsername"]!, (bool)profile["isRttfProfileConfirmed"]!, (bool)profile["isSelf"]!));

        var other = await PlayerSeed.AddAsync();
        // A second player asking for the same RTTF id while it is linked gets 409
        // RttfProfileConflict.
        var (conflict, error) = await Read(await api.Client(other.Id).PostAsJsonAsync($"/rttf/players/{other.Id}", new { rttfId = 1002 }));
        Assert.Equal((HttpStatusCode.Conflict, "RttfProfileConflict"), (conflict, (string)error!["errorCode"]!));

        var (confirmed, after) = await Read(await client.PostAsync($"/rttf/players/{player.Id}/confirm", null));
        Assert.Equal((HttpStatusCode.OK, true), (confirmed, (bool)after!["isRttfProfileConfirmed"]!));
        // Once confirmed, the owner cannot switch to another RTTF id, yet can still unlink below.
        var (again, already) = await Read(await client.PostAsJsonAsync($"/rttf/players/{player.Id}", new { rttfId = 1003 }));
        Assert.Equal((HttpStatusCode.Conflict, "RttfProfileAlreadyConfirmed"), (again, (string)already!["errorCode"]!));

        var (unlinked, cleared) = await Read(await client.DeleteAsync($"/rttf/players/{player.Id}"));
        Assert.Equal(HttpStatusCode.OK, unlinked);
        Assert.Null(cleared!["rttfUserId"]);
        // With nothing linked, a second unlink gives 404 RttfProfileNotFound.
        var (none, noneError) = await Read(await client.DeleteAsync($"/rttf/players/{player.Id}"));
        Assert.Equal((HttpStatusCode.NotFound, "RttfProfileNotFound"), (none, (string)noneError!["errorCode"]!));
    }

    [Fact]
    public async Task LinkRightsAndTheLinkersNotice()
    {
        await FreeAsync(1004);
        var player = await PlayerSeed.AddAsync();
        // A registered device token lets the test find the push sent to this player about the
        // link.
        var device = "device-" + Guid.NewGuid();
        await using (var db = ApiFixture.Db())
        {
            db.Add(new FcmTokenModel { PlayerId = player.Id, Token = device });
            await db.SaveChangesAsync();
        }
        var linker = await PlayerSeed.AddAsync(p => p.CustomName = "Linker Admin");

        // A plain player may not link someone else's profile; the same caller with the Admin role
        // may, and the answer shows isSelf false.
        var (refused, error) = await Read(await api.Client(linker.Id).PostAsJsonAsync($"/rttf/players/{player.Id}", new { rttfId = 1004 }));
        Assert.Equal((HttpStatusCode.Forbidden, "RttfLinkForbidden"), (refused, (string)error!["errorCode"]!));

        var (linked, profile) = await Read(await api.Client(linker.Id, "Admin").PostAsJsonAsync($"/rttf/players/{player.Id}", new { rttfId = 1004 }));
        Assert.Equal((HttpStatusCode.OK, false), (linked, (bool)profile!["isSelf"]!));
        JsonNode? push = null;
        // Polls the list of sent messages up to 50 times, 100 ms apart, until an FCM message
        // addressed to the device token shows up.
        for (var i = 0; i < 50 && push is null; i++, await Task.Delay(100))
        {
            // The /sent list at ApiFixture.StubUrl holds the outgoing requests recorded for host
            // fcm, and each one's message.token is matched against the seeded device.
            var sent = await new HttpClient().GetFromJsonAsync<JsonArray>($"{ApiFixture.StubUrl}/sent?host=fcm");
            push = sent!.FirstOrDefault(s => (string?)s!["body"]!["message"]!["token"] == device);
        }
        // If no push arrived, push is still null and the test fails here; the notification body
        // must name the linker.
        Assert.Contains("Linker Admin", (string)push!["body"]!["message"]!["notification"]!["body"]!);

        // An unconfirmed link may be undone by whoever made it, but not by a third player.
        var (stranger, strangerError) = await Read(await api.Client(linker.Id + 100000).DeleteAsync($"/rttf/players/{player.Id}"));
        Assert.Equal((HttpStatusCode.Forbidden, "RttfUnlinkForbidden"), (stranger, (string)strangerError!["errorCode"]!));
        Assert.Equal(HttpStatusCode.OK, (await api.Client(linker.Id).DeleteAsync($"/rttf/players/{player.Id}")).StatusCode);
    }

    [Fact]
    public async Task AnOrganizerLinksOnlyAConfirmedParticipant()
    {
        // 1004 is also linked by LinkRightsAndTheLinkersNotice, so it is freed again here.
        await FreeAsync(1004);
        var player = await PlayerSeed.AddAsync();
        var organizer = await PlayerSeed.AddAsync();
        // The participant starts unconfirmed, so the organizer's first link attempt is refused
        // with RttfProfileNotConfirmed.
        var participant = new TournamentParticipantModel { PlayerId = player.Id };
        await using (var db = ApiFixture.Db())
        {
            db.Add(new TournamentModel { Name = "Cup", OrganizerId = organizer.Id, Participants = { participant } });
            await db.SaveChangesAsync();
        }

        var (refused, error) = await Read(await api.Client(organizer.Id).PostAsJsonAsync($"/rttf/players/{player.Id}", new { rttfId = 1004 }));
        Assert.Equal((HttpStatusCode.Forbidden, "RttfProfileNotConfirmed"), (refused, (string)error!["errorCode"]!));

        await using (var db = ApiFixture.Db())
        {
            // Confirmed is set straight in the database; after that, the same request from the
            // organizer succeeds.
            await db.Set<TournamentParticipantModel>().Where(p => p.Id == participant.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(p => p.Confirmed, true));
        }
        Assert.Equal(HttpStatusCode.OK, (await api.Client(organizer.Id).PostAsJsonAsync($"/rttf/players/{player.Id}", new { rttfId = 1004 })).StatusCode);
    }

    [Fact]
    public async Task ConfirmedLinkStaysWithTheOwnerAndConfirmIsTheOwners()
    {
        await FreeAsync(1005);
        var linker = await PlayerSeed.AddAsync();
        // Seeded already linked and confirmed, with linker recorded as the player who made the
        // link.
        var player = await PlayerSeed.AddAsync(p => (p.RttfUserId, p.IsRttfProfileConfirmed, p.RttfLinkedByPlayerId) = (1005, true, linker.Id));

        // A confirmed link can no longer be removed by its linker, and only the owner may confirm:
        // the linker gets 403 with the errorCode Forbidden.
        var (unlink, error) = await Read(await api.Client(linker.Id).DeleteAsync($"/rttf/players/{player.Id}"));
        Assert.Equal((HttpStatusCode.Forbidden, "RttfUnlinkForbidden"), (unlink, (string)error!["errorCode"]!));
        var (confirm, forbidden) = await Read(await api.Client(linker.Id).PostAsync($"/rttf/players/{player.Id}/confirm", null));
        Assert.Equal((HttpStatusCode.Forbidden, "Forbidden"), (confirm, (string)forbidden!["errorCode"]!));
    }

    [Fact]
    public async Task ConfirmOfAProfileThatAnotherPlayerHoldsNeedsAMerge()
    {
        await FreeAsync(1003);
        // Two players hold 1003; confirming it for one of them answers 502
        // RttfProfileMergeRequired.
        var player = await PlayerSeed.AddAsync(p => p.RttfUserId = 1003);
        await PlayerSeed.AddAsync(p => p.RttfUserId = 1003);

        var (status, error) = await Read(await api.Client(player.Id).PostAsync($"/rttf/players/{player.Id}/confirm", null));
        Assert.Equal((HttpStatusCode.BadGateway, "RttfProfileMergeRequired"), (status, (string)error!["errorCode"]!));
    }
}

/// <summary>On its own program, since a rate limit holds back every RTTF request of that program.</summary>
public class RttfRateLimitTests
{
    [Fact]
    public async Task RateLimitAnswers503WithRetryAfterAndHoldsFurtherRequests()
    {
        // A fixture of its own, disposed when the test ends, so the limit held after this request
        // affects no other test.
        using var api = new ApiFixture();
        var client = api.Client(1);

        // Profile 1900 hits the rate limit: 503 RttfRateLimited with a Retry-After of 90 seconds.
        var limited = await client.GetAsync("/rttf/profile/1900");
        var error = await limited.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal((HttpStatusCode.ServiceUnavailable, "RttfRateLimited"), (limited.StatusCode, (string)error!["errorCode"]!));
        Assert.Equal(TimeSpan.FromSeconds(90), limited.Headers.RetryAfter!.Delta);

        // 1001, which succeeds in the other tests, is now held too, and Retry-After counts down
        // from 90 as time passes.
        var held = await client.GetAsync("/rttf/profile/1001");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, held.StatusCode);
        Assert.InRange(held.Headers.RetryAfter!.Delta!.Value.TotalSeconds, 80, 90);
    }
}
