/*
 * Integration tests that drive the tournament HTTP API end to end. They cover drafting and
 * publishing, co-organizers and recaps, the participant lifecycle, starting and cancelling,
 * announce-topic checks, match play and rating confirmation, calendars, the calculator, and the
 * RTTF export. Each test seeds fresh players through TournamentSeed and acts through clients from
 * api.Client. Passing a player id gives an authenticated client; passing none gives an anonymous
 * one. Some steps write straight to the database with ExecuteUpdateAsync to reach states such as
 * Finished or a pending result without playing through the API.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tests.Tournaments;

/// <summary>
/// Tests in the "api" collection share one ApiFixture and run one after another, so their data
/// lives in the same database. They stay apart by using freshly seeded players and tournaments.
/// </summary>
[Collection("api")]
public class TournamentsTests(ApiFixture api)
{
    private static async Task<JsonNode> Json(HttpResponseMessage response) => (await response.Content.ReadFromJsonAsync<JsonNode>())!;

    [Fact]
    public async Task CreateGivesDraftSeenOnlyByItsOrganizerThenPublishedOnTheBoard()
    {
        var p = await TournamentSeed.Players(1000, 1000);
        var organizer = api.Client(p[0]);
        var created = await organizer.PostAsJsonAsync("/tournaments", new { name = "Board cup", tournamentType = "RoundRobin", maxParticipants = 8 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        int id = (int)(await Json(created))["id"]!;
        Assert.EndsWith($"/tournaments/{id}", created.Headers.Location!.ToString());
        // An empty name together with setsInMatch 9 is rejected as a whole; the test does not show
        // which field triggers the refusal.
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PostAsJsonAsync("/tournaments", new { name = "", setsInMatch = 9 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PostAsJsonAsync("/tournaments",
            new { name = "x", startDate = DateTime.UtcNow.AddDays(-1) })).StatusCode);

        // Collects the tournament ids on the first page of up to 100 items of the board for the
        // given filter.
        async Task<int[]> Board(HttpClient client, string query) =>
            (await client.GetFromJsonAsync<JsonObject>("/tournaments?pageSize=100&" + query))!["items"]!.AsArray().Select(i => (int)i!["id"]!).ToArray();
        Assert.Contains(id, await Board(organizer, "mine=true"));
        // A draft is hidden from an anonymous board query even when that query filters for Draft.
        Assert.DoesNotContain(id, await Board(api.Client(), "status=Draft"));

        // Publishing needs a start date; the list of missing fields comes back.
        var refused = await organizer.PutAsJsonAsync($"/tournaments/{id}", new { status = "Ready" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // The refusal body carries a "fields" list, which here names startDate.
        Assert.Contains("startDate", (await Json(refused))["fields"]!.ToJsonString());
        // A player who does not manage the tournament gets Forbidden when editing it.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).PutAsJsonAsync($"/tournaments/{id}", new { name = "x" })).StatusCode);
        var published = await Json(await organizer.PutAsJsonAsync($"/tournaments/{id}",
            new { status = "Ready", startDate = DateTime.UtcNow.AddDays(3), description = "Open to all" }));
        Assert.Equal(("Ready", "Open to all"), ((string)published["status"]!, (string)published["description"]!));

        var anonymous = api.Client();
        // Once Ready, the tournament appears for anonymous users under Ready/InProgress with free
        // seats. It has no participants against maxParticipants 8.
        Assert.Contains(id, await Board(anonymous, "statuses=Ready&statuses=InProgress&freeSeatsOnly=true"));
        Assert.DoesNotContain(id, await Board(anonymous, "statuses=InProgress"));
        Assert.Equal("Open to all", (string)(await anonymous.GetFromJsonAsync<JsonObject>($"/tournaments/{id}"))!["description"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("/tournaments/99999999")).StatusCode);
    }

    [Fact]
    public async Task CoOrganizersUpToFiveAndRecapOnlyWhenFinished()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1000, 1000, 1000, 1000, 1000);
        // An empty tournament with default name and start date, created by p[0].
        int id = (int)(await TournamentSeed.Tournament(api, p[0], []))["id"]!;
        var organizer = api.Client(p[0]);
        for (int i = 1; i <= 5; i++)
            Assert.Equal(HttpStatusCode.OK, (await organizer.PostAsJsonAsync($"/tournaments/{id}/co-organizers", new { playerId = p[i] })).StatusCode);
        // Five co-organizers are accepted; a sixth gets Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await organizer.PostAsJsonAsync($"/tournaments/{id}/co-organizers", new { playerId = p[6] })).StatusCode);
        // A co-organizer manages the tournament but not the co-organizers.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).DeleteAsync($"/tournaments/{id}/co-organizers/{p[2]}")).StatusCode);
        // The PATCH returns the whole tournament, so canFinish is read back from the matching
        // co-organizer entry.
        var patched = await Json(await organizer.PatchAsJsonAsync($"/tournaments/{id}/co-organizers/{p[1]}", new { canFinish = true }));
        Assert.True((bool)patched["coOrganizers"]!.AsArray().Single(c => (int)c!["playerId"]! == p[1])!["canFinish"]!);
        var removed = await Json(await organizer.DeleteAsync($"/tournaments/{id}/co-organizers/{p[5]}"));
        Assert.Equal(4, removed["coOrganizers"]!.AsArray().Count);
        // Removing the same co-organizer a second time gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await organizer.DeleteAsync($"/tournaments/{id}/co-organizers/{p[5]}")).StatusCode);

        // A recap is refused while the tournament is not Finished.
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PatchAsJsonAsync($"/tournaments/{id}/recap", new { text = "Early" })).StatusCode);
        await using (var db = ApiFixture.Db())
            await db.Set<TournamentModel>().Where(t => t.Id == id).ExecuteUpdateAsync(s => s.SetProperty(t => t.Status, TournamentStatus.Finished));
        // A co-organizer (p[2]), not only the organizer, may write the recap.
        var recap = await api.Client(p[2]).PatchAsJsonAsync($"/tournaments/{id}/recap", new { text = "Well played" });
        Assert.Equal("Well played", (string)(await Json(recap))["recap"]!);
    }

    [Fact]
    public async Task PeopleAreAddedConfirmedCorrectedAndRemoved()
    {
        var p = await TournamentSeed.Players(1000, 1100, 1200, 1300);
        // maxParticipants 4 lets the later full-tournament check trip on the fifth entry.
        int id = (int)(await TournamentSeed.Tournament(api, p[0], [], null, new { maxParticipants = 4 }))["id"]!;
        var organizer = api.Client(p[0]);
        var added = await Json(await organizer.PostAsync($"/tournaments/{id}/participants?playerId={p[1]}", null));
        // A player added by the organizer starts unconfirmed.
        Assert.False((bool)added["confirmed"]!);
        Assert.Equal(HttpStatusCode.Conflict, (await organizer.PostAsync($"/tournaments/{id}/participants?playerId={p[1]}", null)).StatusCode);
        // A non-manager cannot add even himself through this endpoint.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[2]).PostAsync($"/tournaments/{id}/participants?playerId={p[2]}", null)).StatusCode);
        // The guest name comes back trimmed, and a guest is confirmed at once.
        var guest = await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/participants/guest", new { name = " Greg ", seedRating = 1500 }));
        Assert.Equal(("Greg", true), ((string)guest["playerName"]!, (bool)guest["confirmed"]!));
        // "greg" clashes with the existing "Greg", so guest names are compared regardless of case
        // and surrounding spaces.
        Assert.Equal(HttpStatusCode.Conflict, (await organizer.PostAsJsonAsync($"/tournaments/{id}/participants/guest", new { name = "greg" })).StatusCode);

        // Someone else may not confirm a player's entry; the player and a manager may.
        int participantId = (int)added["id"]!;
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[2]).PostAsync($"/tournaments/{id}/participants/{participantId}/confirm", null)).StatusCode);
        Assert.True((bool)(await Json(await api.Client(p[1]).PostAsync($"/tournaments/{id}/participants/{participantId}/confirm", null)))["confirmed"]!);

        var third = await Json(await organizer.PostAsync($"/tournaments/{id}/participants?playerId={p[2]}", null));
        // A valid token and an expired token for the same participant. Each is tied to this
        // tournament id so that tests sharing the database do not clash.
        await TournamentSeed.Token("tok-" + id, id, (int)third["id"]!, p[2], DateTime.UtcNow.AddDays(1));
        await TournamentSeed.Token("old-" + id, id, (int)third["id"]!, p[2], DateTime.UtcNow.AddDays(-1));
        for (int i = 0; i < 2; i++) // the e-mailed link opened twice confirms once
        {
            var byToken = await api.Client().PostAsJsonAsync("/tournaments/participants/confirm-by-token", new { token = "tok-" + id });
            Assert.True((bool)(await Json(byToken))["confirmed"]!);
        }
        // An expired token gives BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Client().PostAsJsonAsync("/tournaments/participants/confirm-by-token", new { token = "old-" + id })).StatusCode);

        var corrected = await Json(await organizer.PutAsJsonAsync($"/tournaments/{id}/participants/{participantId}", new { handType = "Right" }));
        Assert.Equal("Right", (string)corrected["handType"]!);
        // The entries are now p[1], Greg, p[2] and Fifth, which fills the four seats, so Sixth
        // gets the TournamentFull error code.
        Assert.Equal(HttpStatusCode.OK, (await organizer.PostAsJsonAsync($"/tournaments/{id}/participants/guest", new { name = "Fifth" })).StatusCode);
        Assert.Equal("TournamentFull", (string)(await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/participants/guest", new { name = "Sixth" })))["errorCode"]!);

        // The player withdraws himself from an open tournament (declined); the organizer removes the guest.
        var withdrawn = await api.Client(p[2]).DeleteAsync($"/tournaments/{id}/participants/{third["id"]}");
        Assert.True((bool)(await Json(withdrawn))["declined"]!);
        // A player outside the tournament (p[3]) cannot remove someone else's entry.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[3]).DeleteAsync($"/tournaments/{id}/participants/{participantId}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await organizer.DeleteAsync($"/tournaments/{id}/participants/{guest["id"]}")).StatusCode);
        var list = (await api.Client().GetFromJsonAsync<JsonArray>($"/tournaments/{id}/participants"))!;
        // Only Fifth and p[1] remain. The guest was removed and p[2]'s declined entry is not
        // listed.
        Assert.Equal(["Fifth", added["playerName"]!.ToString()], list.Select(x => (string)x!["playerName"]!).Order().ToArray());
        // An unknown tournament yields an empty participant list rather than NotFound.
        Assert.Empty((await api.Client().GetFromJsonAsync<JsonArray>("/tournaments/99999999/participants"))!);
    }

    [Fact]
    public async Task StartDrawsTheFormatAndCallsMatchesAndCancelEndsIt()
    {
        var p = await TournamentSeed.Players(1000, 1400, 1300, 1200, 1100);
        // p[1..] are the four entrants, all added and confirmed by the seed helper.
        var draft = await TournamentSeed.Tournament(api, p[0], p[1..]);
        int id = (int)draft["id"]!;
        var organizer = api.Client(p[0]);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).PostAsJsonAsync($"/tournaments/{id}/start", new { tournamentType = "Swiss" })).StatusCode);
        // Adding the organizer without confirming him leaves one unconfirmed entry, which blocks
        // the start below.
        await organizer.PostAsync($"/tournaments/{id}/participants?playerId={p[0]}", null); // unconfirmed
        var refused = await organizer.PostAsJsonAsync($"/tournaments/{id}/start", new { tournamentType = "RoundRobin" });
        Assert.Equal("TournamentParticipantsNotConfirmed", (string)(await Json(refused))["errorCode"]!);
        var me = (await api.Client().GetFromJsonAsync<JsonArray>($"/tournaments/{id}/participants"))!.Single(x => (int)x!["playerId"]! == p[0])!;
        await organizer.DeleteAsync($"/tournaments/{id}/participants/{me["id"]}");

        // With four confirmed players and two tables, a round robin has 4·3/2 = 6 matches. Two of
        // them are called at once, one per table.
        var started = await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/start", new { tournamentType = "RoundRobin", tablesCount = 2 }));
        Assert.Equal("InProgress", (string)started["status"]!);
        var matches = started["matches"]!.AsArray();
        Assert.Equal(6, matches.Count); // every pair of four once
        Assert.Equal(2, matches.Count(m => (string)m!["status"]! == "Called"));
        // A tournament that is already started cannot be started again.
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PostAsJsonAsync($"/tournaments/{id}/start", new { tournamentType = "RoundRobin" })).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await organizer.PostAsync($"/tournaments/{id}/cancel", null)).StatusCode);
        // A second cancel is refused, and the tournament then reads Cancelled.
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PostAsync($"/tournaments/{id}/cancel", null)).StatusCode);
        Assert.Equal("Cancelled", (string)(await api.Client().GetFromJsonAsync<JsonObject>($"/tournaments/{id}"))!["status"]!);
    }

    [Fact]
    public async Task AnnounceTopicIsCheckedWithTheBotForChatMembers()
    {
        var p = await TournamentSeed.Players(1000, 1000);
        var chat = await TournamentSeed.Chat(-100777, p[0]);
        var member = api.Client(p[0]);
        // For this chat, topic 12 passes the bot check and topic 13 fails it. A player who is not
        // a chat member (p[1]) is forbidden to check.
        Assert.Equal(HttpStatusCode.NoContent, (await member.PostAsJsonAsync("/tournaments/announce-topic/check", new { chatId = chat.Id, topicId = 12 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await member.PostAsJsonAsync("/tournaments/announce-topic/check", new { chatId = chat.Id, topicId = 13 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).PostAsJsonAsync("/tournaments/announce-topic/check", new { chatId = chat.Id, topicId = 12 })).StatusCode);
        // Creating with that chat and a topic the bot cannot post into is refused too.
        var created = await member.PostAsJsonAsync("/tournaments", new { name = "Chat cup", chatId = chat.Id, announceTopicId = 13 });
        Assert.Equal("TournamentAnnounceTopicInvalid", (string)(await Json(created))["errorCode"]!);
    }

    [Fact]
    public async Task MatchViewsFollowPlayAndTheOpponentConfirmsARatedScore()
    {
        var p = await TournamentSeed.Players(1000, 1500, 1400, 1300, 1200);
        // Four entrants on two tables, so every entrant sits in one of the two called matches.
        var started = await TournamentSeed.Tournament(api, p[0], p[1..], "RoundRobin");
        int id = (int)started["id"]!;
        var organizer = api.Client(p[0]);
        var matches = (await api.Client().GetFromJsonAsync<JsonArray>($"/tournaments/{id}/matches"))!;
        var called = matches.First(m => (string)m!["status"]! == "Called")!;
        int matchId = (int)called["id"]!;
        var queue = (await api.Client().GetFromJsonAsync<JsonObject>($"/tournaments/{id}/queue"))!;
        // The first table's current match is the first Called match in the match list.
        Assert.Equal(matchId, (int)queue["tables"]![0]!["currentMatch"]!["matchId"]!);
        // The queue lists all entrants, but none is ready because all four are already playing.
        Assert.All(queue["queue"]!.AsArray(), e => Assert.False((bool)e!["isReady"]!)); // everyone is at a table

        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).PostAsync($"/tournaments/{id}/matches/{matchId}/start", null)).StatusCode);
        Assert.Equal("Playing", (string)(await Json(await organizer.PostAsync($"/tournaments/{id}/matches/{matchId}/start", null)))["status"]!);
        // Starting a match that is already Playing is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PostAsync($"/tournaments/{id}/matches/{matchId}/start", null)).StatusCode);

        int submitter = (int)called["participant1PlayerId"]!, opponent = (int)called["participant2PlayerId"]!;
        // Forces a 2:0 result submitted by participant 1 and awaiting confirmation, without going
        // through the submit endpoint.
        await using (var db = ApiFixture.Db())
            await db.Set<TournamentMatchModel>().Where(m => m.Id == matchId).ExecuteUpdateAsync(s => s
                .SetProperty(m => m.Status, TournamentMatchStatus.ResultPendingConfirmation).SetProperty(m => m.Score1, 2m)
                .SetProperty(m => m.Score2, 0m).SetProperty(m => m.SubmittedById, submitter));
        // The submitter cannot confirm his own result; only the opponent can.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(submitter).PostAsync($"/tournaments/{id}/matches/{matchId}/confirm", null)).StatusCode);
        var confirmed = await Json(await api.Client(opponent).PostAsync($"/tournaments/{id}/matches/{matchId}/confirm", null));
        Assert.Equal("Completed", (string)confirmed["status"]!);
        // Participant 1 won, so his rating delta is positive and participant 2's is negative.
        Assert.True((int)confirmed["participant1RatingDelta"]! > 0 && (int)confirmed["participant2RatingDelta"]! < 0);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Client(opponent).PostAsync($"/tournaments/{id}/matches/{matchId}/confirm", null)).StatusCode);

        // The freed table takes the next match whose players are free; the winner leads the standings.
        var standings = (await api.Client().GetFromJsonAsync<JsonArray>($"/tournaments/{id}/standings"))!;
        // The winner of the only completed match leads the standings with 2 ranking points.
        Assert.Equal((submitter, 2), ((int)standings[0]!["playerId"]!, (int)standings[0]!["rankingPoints"]!));
        var detail = (await api.Client().GetFromJsonAsync<JsonObject>($"/tournaments/{id}?includeStandings=true&includeQueue=true"))!;
        // The detail view with includeStandings embeds exactly the same standings as the standings
        // endpoint.
        Assert.Equal(standings.ToJsonString(), detail["standings"]!.ToJsonString());

        // Annulling takes the ratings back.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(opponent).PostAsync($"/tournaments/{id}/matches/{matchId}/cancel", null)).StatusCode);
        // Cancelling the completed match leaves it with no linked game.
        Assert.Null((int?)(await Json(await organizer.PostAsync($"/tournaments/{id}/matches/{matchId}/cancel", null)))["gameId"]);
        await using (var db = ApiFixture.Db())
            Assert.Equal(1500, (await db.Hands.SingleAsync(h => h.PlayerId == p[1])).Rating);
        // An already cancelled match cannot be cancelled again.
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PostAsync($"/tournaments/{id}/matches/{matchId}/cancel", null)).StatusCode);
    }

    [Fact]
    public async Task CalendarCalculatorAndRttfExport()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1000, 1000, 1000);
        // Four entrants in single elimination with two tables.
        var started = await TournamentSeed.Tournament(api, p[0], p[1..], "SingleElimination");
        int id = (int)started["id"]!;
        var player = api.Client(p[1]);
        var calendarEvent = (await player.GetFromJsonAsync<JsonObject>($"/tournaments/{id}/calendar?lang=ru"))!;
        // With lang=ru the event description contains the Russian wording.
        Assert.Contains("Организатор", (string)calendarEvent["description"]!);
        // alarms=audio gives iCalendar alarms with ACTION:AUDIO. The event UID is built from the
        // tournament id.
        var ics = await player.GetStringAsync($"/tournaments/{id}/calendar.ics?alarms=audio");
        Assert.Contains("ACTION:AUDIO", ics);
        Assert.Contains($"UID:tournament-{id}@", ics);
        // An unknown alarms value is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await player.GetAsync($"/tournaments/{id}/calendar.ics?alarms=loud")).StatusCode);
        // A client whose id lies far past the seeded players gets Conflict for the calendar.
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client(p[0] + 100000).GetAsync($"/tournaments/{id}/calendar")).StatusCode);
        // The cancellation calendar file gives Conflict while the tournament is in progress, not
        // cancelled.
        Assert.Equal(HttpStatusCode.Conflict, (await player.GetAsync($"/tournaments/{id}/calendar-cancel.ics")).StatusCode);

        var calc = (await api.Client().GetFromJsonAsync<JsonObject>("/tournaments/calculator?participantCount=8&tablesCount=2&tournamentType=RoundRobin&setsInMatch=3"))!;
        // Eight players in a round robin play 8·7/2 = 28 matches.
        Assert.Equal((28, 4), ((int)calc["matchCount"]!, (int)calc["recommendedTablesCount"]!));

        var organizer = api.Client(p[0]);
        // The export gives Conflict before the tournament is finished.
        Assert.Equal(HttpStatusCode.Conflict, (await organizer.GetAsync($"/tournaments/{id}/rttf-export")).StatusCode);
        await using (var db = ApiFixture.Db())
        {
            // Marks every first-round match with two participants as Completed 3:1. A match
            // without a second participant is left untouched.
            await db.Set<TournamentMatchModel>().Where(m => m.TournamentId == id && m.Participant2Id != null && m.Round == 1)
                .ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, TournamentMatchStatus.Completed).SetProperty(m => m.Score1, 3m).SetProperty(m => m.Score2, 1m));
            await db.Set<TournamentModel>().Where(t => t.Id == id).ExecuteUpdateAsync(s => s.SetProperty(t => t.Status, TournamentStatus.Finished));
        }
        // A plain participant may not export.
        Assert.Equal(HttpStatusCode.Forbidden, (await player.GetAsync($"/tournaments/{id}/rttf-export")).StatusCode);
        var export = await organizer.GetAsync($"/tournaments/{id}/rttf-export");
        Assert.Equal("application/xml", export.Content.Headers.ContentType!.MediaType);
        var xml = await export.Content.ReadAsStringAsync();
        // Counting "<game " occurrences shows one game per completed first-round match, two for
        // four entrants, each with score 3:1.
        Assert.Equal(2, xml.Split("<game ").Length - 1);
        Assert.Contains("score=\"3:1\"", xml);
    }
}
