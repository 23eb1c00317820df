/*
 * Drives a running tournament through the HTTP API with clients acting as seeded players, where
 * p[0] is always the organizer. The tests cover score submission, confirmation and correction,
 * confirmation by the system after the timeout, tables and the sets of a stage, format edits and
 * finishing, registration with a waitlist, participant admin, and the duration calculator with the
 * calendar export. Helpers read the error code and the match list, and Published creates an empty
 * RoundRobin tournament set to Ready so that players can register.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;

namespace ALDENO.Tests.Tournaments;

[Collection("api")]
public class TournamentPlayTests(ApiFixture api)
{
    private static async Task<JsonNode> Json(HttpResponseMessage response) => (await response.Content.ReadFromJsonAsync<JsonNode>())!;

    /// <summary>
    /// Awaits the request and returns only the errorCode field of the body, which is how most
    /// refusals are asserted.
    /// </summary>
    private static async Task<string> Code(Task<HttpResponseMessage> response) => (string)(await Json(await response))["errorCode"]!;

    /// <summary>
    /// Uses a client for no player, so this list is read without acting for any participant.
    /// </summary>
    private async Task<JsonArray> Matches(int id) => (await api.Client().GetFromJsonAsync<JsonArray>($"/tournaments/{id}/matches"))!;

    /// <summary>
    /// True when the two matches have a player in common. The tests use it to find matches that
    /// must wait for the same player, or that can run at the same time.
    /// </summary>
    private static bool Shares(JsonNode a, JsonNode b) => new[] { a["participant1Id"], a["participant2Id"] }.Select(x => (int)x!)
        .Intersect(new[] { b["participant1Id"], b["participant2Id"] }.Select(x => (int)x!)).Any();

    [Fact]
    public async Task PlayersSubmitTheOpponentConfirmsAndManagersCorrect()
    {
        var p = await TournamentSeed.Players(1000, 1500, 1400, 1300, 1200);
        // The organizer is not on the roster; only p[1] to p[4] play.
        int id = (int)(await TournamentSeed.Tournament(api, p[0], p[1..], "RoundRobin"))["id"]!;
        var organizer = api.Client(p[0]);
        var all = await Matches(id);
        var m = all.First(x => (string)x!["status"]! == "Called")!;
        int submitter = (int)m["participant1PlayerId"]!, opponent = (int)m["participant2PlayerId"]!;
        string Url(JsonNode x, string path) => $"/tournaments/{id}/matches/{x["id"]}/{path}";
        // A roster player outside this match is refused as OrganizerOnly.
        var outsider = api.Client(p[1..].First(x => x != submitter && x != opponent));
        Assert.Equal("OrganizerOnly", await Code(outsider.PostAsJsonAsync(Url(m, "submit"), new { score1 = 2, score2 = 1 })));
        // A drawn score is refused, and so is 3:0 for this match, while 2:1 and 2:0 are accepted
        // later.
        Assert.Equal("MatchCannotTie", await Code(api.Client(submitter).PostAsJsonAsync(Url(m, "submit"), new { score1 = 1, score2 = 1 })));
        Assert.Equal("ScoreOutOfRange", await Code(api.Client(submitter).PostAsJsonAsync(Url(m, "submit"), new { score1 = 3, score2 = 0 })));
        // A Scheduled match that shares a player with the called match cannot take a result from a
        // player yet.
        var waiting = all.First(x => (string)x!["status"]! == "Scheduled" && Shares(x, m))!;
        Assert.Equal("MatchNotStarted", await Code(api.Client(submitter).PostAsJsonAsync(Url(waiting, "submit"), new { score1 = 2, score2 = 0 })));

        // A player's score is not final: it waits for the opponent, with a deadline.
        var pending = await Json(await api.Client(submitter).PostAsJsonAsync(Url(m, "submit"), new { score1 = 2, score2 = 1 }));
        Assert.Equal("ResultPendingConfirmation", (string)pending["status"]!);
        Assert.NotNull(pending["confirmDeadline"]);
        Assert.Equal("Completed", (string)(await Json(await api.Client(opponent).PostAsync(Url(m, "confirm"), null)))["status"]!);
        // Returns the playerId of the first row of the standings.
        async Task<int> Leader() => (int)(await api.Client().GetFromJsonAsync<JsonArray>($"/tournaments/{id}/standings"))![0]!["playerId"]!;
        Assert.Equal(submitter, await Leader());

        // The correction turns the result round; the standings follow, and the game is rated anew.
        var corrected = await Json(await organizer.PutAsJsonAsync(Url(m, "score"), new { score1 = 0, score2 = 2 }));
        Assert.Equal(("Applied", false), ((string)corrected["impact"]!, (bool)corrected["doesNotAffectTournament"]!));
        // After the correction participant 2 is the winner, so the rating change is worked out
        // again and comes out positive for that side.
        Assert.True((int)corrected["match"]!["participant2RatingDelta"]! > 0);
        Assert.Equal(opponent, await Leader());

        // A manager's score ends even a waiting match at once; the corrected match's hand has played on since.
        Assert.Equal("Completed", (string)(await Json(await organizer.PostAsJsonAsync(Url(waiting, "submit"), new { score1 = 2, score2 = 0 })))["status"]!);
        Assert.Equal("RatingDependsOnLaterMatches", await Code(organizer.PutAsJsonAsync(Url(m, "score"), new { score1 = 2, score2 = 0 })));

        var other = (await Matches(id)).First(x => (string)x!["status"]! == "Called")!;
        var walkover = await Json(await organizer.PostAsync(Url(other, $"walkover?winnerId={other["participant2Id"]}"), null));
        Assert.Equal((true, (int)other["participant2Id"]!), ((bool)walkover["isWalkover"]!, (int)walkover["walkoverWinnerId"]!));
        // A second walkover on an already finished match answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await organizer.PostAsync(Url(other, $"walkover?winnerId={other["participant2Id"]}"), null)).StatusCode);
    }

    [Fact]
    public async Task AnUnconfirmedScoreIsConfirmedByTheSystemAfterTheTimeout()
    {
        var p = await TournamentSeed.Players(1000, 1100, 1200);
        int id = (int)(await TournamentSeed.Tournament(api, p[0], p[1..], "RoundRobin"))["id"]!;
        var m = (await Matches(id)).First(x => (string)x!["status"]! == "Called")!;
        int matchId = (int)m["id"]!;
        await api.Client((int)m["participant1PlayerId"]!).PostAsJsonAsync($"/tournaments/{id}/matches/{matchId}/submit", new { score1 = 2, score2 = 0 });
        // One minute past the confirmation timeout, so the submission counts as overdue.
        var overdue = DateTime.UtcNow - TournamentService.ScoreConfirmationTimeout - TimeSpan.FromMinutes(1);
        // SubmitDate is moved back in the database, past the API, to avoid waiting out the real
        // timeout.
        await using (var db = ApiFixture.Db())
            await db.Set<TournamentMatchModel>().Where(x => x.Id == matchId).ExecuteUpdateAsync(s => s.SetProperty(x => x.SubmitDate, overdue));
        await using (var scope = api.Services.CreateAsyncScope())
            Assert.True(await scope.ServiceProvider.GetRequiredService<ITournamentService>().ConfirmOverdueScoresAsync(default) >= 1);
        var done = (await Matches(id)).Single(x => (int)x!["id"]! == matchId)!;
        Assert.Equal(("Completed", true), ((string)done["status"]!, (bool)done["confirmedBySystem"]!));
    }

    [Fact]
    public async Task ManagersRunTheTablesAndTheSetsOfAStage()
    {
        var p = await TournamentSeed.Players(1000, 1400, 1300, 1200, 1100);
        // With auto-call turned off no match is called at start, so the table numbers below depend
        // only on these calls.
        int id = (int)(await TournamentSeed.Tournament(api, p[0], p[1..], "RoundRobin", new { autoCallEnabled = false }))["id"]!;
        var organizer = api.Client(p[0]);
        var all = await Matches(id);
        // a is the first match, b has no player in common with a, and c shares a player with a.
        JsonNode a = all[0]!, b = all.First(x => !Shares(x!, a))!, c = all.First(x => x != a && Shares(x!, a))!;
        string Url(JsonNode x, string path = "") => $"/tournaments/{id}/matches/{x["id"]}{path}";

        // Called without a number, a gets table 1.
        Assert.Equal(1, (int)(await Json(await organizer.PostAsJsonAsync(Url(a, "/call"), new { })))["tableNumber"]!);
        Assert.Equal("TournamentTableOccupied", await Code(organizer.PostAsJsonAsync(Url(b, "/call"), new { tableNumber = 1 })));
        Assert.Equal("Called", (string)(await Json(await organizer.PostAsJsonAsync(Url(b, "/call"), new { tableNumber = 2 })))["status"]!);
        // With tables 1 and 2 taken, calling c without a number is refused.
        Assert.Equal("TournamentTableNumberRequired", await Code(organizer.PostAsJsonAsync(Url(c, "/call"), new { })));

        // Shrinking to 1 table is refused while table 2 is in use.
        Assert.Equal("TournamentTableOccupied", await Code(organizer.PostAsJsonAsync($"/tournaments/{id}/tables", new { tablesCount = 1 })));
        Assert.Equal(3, (int)(await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/tables", new { tablesCount = 3 })))["tablesCount"]!);
        // Table 3 is free, but one of c's players is already at a table in match a.
        Assert.Equal("TournamentPlayerAlreadyAtTable", await Code(organizer.PostAsJsonAsync(Url(c, "/call"), new { tableNumber = 3 })));
        Assert.Equal(3, (int)(await Json(await organizer.PatchAsJsonAsync(Url(a), new { tableNumber = 3 })))["tableNumber"]!);
        var released = await Json(await organizer.PostAsync(Url(a, "/unassign"), null));
        // Unassigning returns the match to Scheduled and clears its table.
        Assert.Equal(("Scheduled", null), ((string)released["status"]!, (int?)released["tableNumber"]));
        Assert.Equal("TournamentMatchNotAssigned", await Code(organizer.PostAsync(Url(a, "/unassign"), null)));

        // Filling calls the ready pairs of the queue (the players of b are busy) to the free tables.
        var filled = (await Json(await organizer.PostAsync($"/tournaments/{id}/tables/fill", null)))["matches"]!.AsArray();
        // Two matches are Called in the returned list, one of them a.
        Assert.Equal(2, filled.Count(x => (string)x!["status"]! == "Called"));
        Assert.Equal("Called", (string)filled.Single(x => (int)x!["id"]! == (int)a["id"]!)!["status"]!);

        // Setting the sets of the Groups stage changes stage 0 of the schema and every returned
        // match.
        var sets = await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/stage-sets", new { stage = "Groups", setsToWin = 3 }));
        Assert.Equal(3, (int)sets["schema"]!["stages"]![0]!["setsToWin"]!);
        Assert.All(sets["matches"]!.AsArray(), x => Assert.Equal(3, (int)x!["setsToWin"]!));
        Assert.Equal("TournamentStageNotInFormat", await Code(organizer.PostAsJsonAsync($"/tournaments/{id}/stage-sets", new { stage = "Playoff", setsToWin = 3 })));
    }

    [Fact]
    public async Task FormatChangesAsFarAsPlayAllowsAndFinishWaitsForOpenMatches()
    {
        var p = await TournamentSeed.Players(1000, 1400, 1300, 1200, 1100, 1000);
        // Four players, p[1] to p[4], are registered and no tournament type is given.
        int id = (int)(await TournamentSeed.Tournament(api, p[0], p[1..5]))["id"]!;
        var organizer = api.Client(p[0]);
        string format = $"/tournaments/{id}/format";
        var wrong = await Json(await organizer.PutAsJsonAsync(format, new { tournamentType = "Swiss", schema = new { stages = new[] { new { stage = "Groups" } } } }));
        // The detail points at the refused field, the Groups stage under a Swiss type.
        Assert.Equal(("TournamentFormatNotAllowed", "stages[0].stage"), ((string)wrong["errorCode"]!, (string)wrong["detail"]!));
        // Groups of the given size where only the winner advances, followed by the given second
        // stage.
        object Stages(int groupSize, string second) => new
        {
            tournamentType = "RoundRobin", schema = new { stages = new object[] { new { stage = "Groups", groupSize, advance = 1 }, new { stage = second } } },
        };
        var planned = await Json(await organizer.PutAsJsonAsync(format, Stages(2, "Playoff")));
        // Before the start the whole format can still change, and the plan keeps both stages.
        Assert.Equal(("Full", 2), ((string)planned["formatEditScope"]!, planned["plan"]!["stages"]!.AsArray().Count));

        // Once the groups are drawn only the stage ahead may change.
        var started = await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/start", new { tournamentType = "RoundRobin", tablesCount = 2 }));
        // Groups of 2 for 4 players give two groups with one match each.
        Assert.Equal(("StagesAhead", 2), ((string)started["formatEditScope"]!, started["matches"]!.AsArray().Count));
        // Once the groups are drawn, the group size can no longer change.
        Assert.Equal("TournamentFormatLockedByPlay", await Code(organizer.PutAsJsonAsync(format, Stages(4, "Playoff"))));
        Assert.Equal("FinalGroup", (string)(await Json(await organizer.PutAsJsonAsync(format, Stages(2, "FinalGroup"))))["schema"]!["stages"]![1]!["stage"]!);

        // Finishing is refused while matches are open, and the detail lists the id of each open
        // match.
        var refused = (string)(await Json(await organizer.PostAsync($"/tournaments/{id}/finish", null)))["detail"]!;
        Assert.All(started["matches"]!.AsArray(), x => Assert.Contains($"{x!["id"]}", refused));
        await organizer.PostAsJsonAsync($"/tournaments/{id}/co-organizers", new { playerId = p[5] });
        // A co-organizer cannot finish the tournament; only the organizer who created it can.
        Assert.Equal("OnlyOriginalOrganizerCanPerformThisAction", await Code(api.Client(p[5]).PostAsync($"/tournaments/{id}/finish", null)));
        // The matches are fetched again after each result, because finishing the groups can add
        // matches for the next stage. The loop ends when every match is Completed.
        for (JsonNode? open; (open = (await Matches(id)).FirstOrDefault(x => (string)x!["status"]! != "Completed")) is not null;)
            await organizer.PostAsJsonAsync($"/tournaments/{id}/matches/{open["id"]}/submit", new { score1 = 2, score2 = 0 });

        var finished = await Json(await organizer.PostAsync($"/tournaments/{id}/finish", null));
        Assert.Equal("Finished", (string)finished["status"]!);
        // Every player gets a distinct place from 1 to 4.
        Assert.Equal(new[] { 1, 2, 3, 4 }, finished["participants"]!.AsArray().Select(x => (int)x!["placement"]!).Order());
    }

    private Task<HttpResponseMessage> Register(int id, int player) => api.Client(player).PostAsJsonAsync($"/tournaments/{id}/register", new { });

    private async Task<int> Published(int organizer, object? extra = null)
    {
        // Any extra fields are kept, and tournamentType is always forced to RoundRobin.
        var body = System.Text.Json.JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject();
        body["tournamentType"] = "RoundRobin";
        // The tournament is created with no participants, and is then set to Ready before players
        // register.
        int id = (int)(await TournamentSeed.Tournament(api, organizer, [], null, body))["id"]!;
        await api.Client(organizer).PutAsJsonAsync($"/tournaments/{id}", new { status = "Ready" });
        return id;
    }

    [Fact]
    public async Task PlayersRegisterWaitAndAreSeatedByTheOrganizer()
    {
        var p = await TournamentSeed.Players(1000, 1100, 1200, 1300, 1400);
        int id = await Published(p[0], new { maxParticipants = 2 });
        string Url(string path) => $"/tournaments/{id}/{path}";
        // The same body is reused with a bad phone through with on an anonymous type.
        var register = new { handType = "Left", contactPhone = "+7 (900) 123-45-67", rememberPhone = true };
        Assert.Equal("ProfileInvalid", await Code(api.Client(p[1]).PostAsJsonAsync(Url("register"), register with { contactPhone = "12ab" })));
        var me = await Json(await api.Client(p[1]).PostAsJsonAsync(Url("register"), register));
        // The phone comes back in normalized form, and the registration is confirmed.
        Assert.Equal(("+79001234567", true), ((string)me["contactPhone"]!, (bool)me["confirmed"]!));
        // rememberPhone also stores the normalized phone on the player's profile.
        await using (var db = ApiFixture.Db())
            Assert.Equal("+79001234567", (await db.Players.FindAsync(p[1]))!.ContactPhone);

        // A seat is free, so there is no waitlist yet; once full, players queue in the order they came.
        Assert.Equal("NoVacancyToWait", await Code(api.Client(p[2]).PostAsJsonAsync(Url("waitlist"), new { })));
        await Register(id, p[2]);
        Assert.Equal("TournamentFull", await Code(Register(id, p[3])));
        Assert.Equal(1, (int)(await Json(await api.Client(p[3]).PostAsJsonAsync(Url("waitlist"), new { })))["position"]!);
        // Positions follow the order in which players joined.
        Assert.Equal(2, (int)(await Json(await api.Client(p[4]).PostAsJsonAsync(Url("waitlist"), new { })))["position"]!);
        Assert.Equal(HttpStatusCode.NoContent, (await api.Client(p[4]).DeleteAsync(Url("waitlist/me"))).StatusCode);
        // p[4] joins again, only so the organizer can remove it next.
        await api.Client(p[4]).PostAsJsonAsync(Url("waitlist"), new { });
        // A plain participant cannot remove another player from the waitlist.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).DeleteAsync(Url($"waitlist/{p[4]}"))).StatusCode);
        var organizer = api.Client(p[0]);
        Assert.Equal(HttpStatusCode.NoContent, (await organizer.DeleteAsync(Url($"waitlist/{p[4]}"))).StatusCode);

        Assert.Equal("RosterFull", await Code(organizer.PostAsync(Url($"waitlist/{p[3]}/promote"), null)));
        // overLimit seats the player even though the roster is full, leaving 3 participants
        // against a limit of 2.
        Assert.Equal(HttpStatusCode.OK, (await organizer.PostAsJsonAsync(Url($"waitlist/{p[3]}/promote"), new { overLimit = true })).StatusCode);
        // A preview of cutting back to 2: one player is over the limit, and the kept players are
        // p[1] and p[2] in registration order, not the promoted p[3].
        var cut = await Json(await organizer.GetAsync(Url("limit-cut?maxParticipants=2")));
        Assert.Equal(1, (int)cut["overflow"]!);
        Assert.Equal([p[1], p[2]], cut["players"]!.AsArray().Select(x => (int)x!["playerId"]!));

        Assert.Equal(HttpStatusCode.NoContent, (await api.Client(p[2]).DeleteAsync(Url("register"))).StatusCode);
        var left = (await api.Client().GetFromJsonAsync<JsonArray>(Url("participants")))!;
        // The withdrawn participant stays in the list, marked inactive.
        Assert.False((bool)left.Single(x => (int)x!["playerId"]! == p[2])!["isActive"]!);

        // A closed tournament is built by its organizer; a rating limit keeps weaker players out.
        int closed = await Published(p[0], new { access = "Closed" });
        Assert.Equal("ClosedTournament", await Code(Register(closed, p[1])));
        int rated = await Published(p[0], new { minRating = 1200 });
        // p[1] has rating 1100, below the minimum of 1200.
        Assert.Equal("RatingOutOfBounds", await Code(Register(rated, p[1])));
    }

    [Fact]
    public async Task OrganizerSetsSeedsPaymentsAndClearsTheDeclinedList()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1000, 1000);
        int id = await Published(p[0]);
        var organizer = api.Client(p[0]);
        int participantId = (int)(await Json(await Register(id, p[1])))["id"]!;
        string Url(string path) => $"/tournaments/{id}/participants/{participantId}/{path}";
        // The organizer sets the seed rating by hand, and the participant cannot.
        Assert.Equal(1800, (int)(await Json(await organizer.PutAsJsonAsync(Url("seed-rating"), new { seedRating = 1800 })))["seedRating"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).PutAsJsonAsync(Url("seed-rating"), new { seedRating = 1500 })).StatusCode);
        Assert.True((bool)(await Json(await organizer.PatchAsJsonAsync(Url("paid"), new { paid = true })))["paid"]!);

        // A player who withdraws stays on the declined list until a manager drops the row.
        int other = (int)(await Json(await Register(id, p[2])))["id"]!;
        // Withdrawing on one's own puts the player on the declined list.
        Assert.True((bool)(await Json(await api.Client(p[2]).DeleteAsync($"/tournaments/{id}/participants/{other}")))["declined"]!);
        Assert.Equal(HttpStatusCode.NoContent, (await organizer.DeleteAsync($"/tournaments/{id}/declined/{p[2]}")).StatusCode);
        // The declined row is already gone, so a second delete finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await organizer.DeleteAsync($"/tournaments/{id}/declined/{p[2]}")).StatusCode);
        var removal = await Json(await organizer.DeleteAsync($"/tournaments/{id}/participants/{participantId}"));
        // A removal by the organizer before the start is a hard delete, not a decline, and leaves
        // no participants.
        Assert.Equal((false, true, 0), ((bool)removal["declined"]!, (bool)removal["hard"]!, removal["participants"]!.AsArray().Count));

        // A separate, started tournament, where seed ratings are locked.
        var started = await TournamentSeed.Tournament(api, p[0], p[1..], "RoundRobin");
        int first = (int)started["participants"]![0]!["id"]!;
        Assert.Equal("TournamentStateConflict", await Code(organizer.PutAsJsonAsync(
            $"/tournaments/{started["id"]}/participants/{first}/seed-rating", new { seedRating = 1500 })));
    }

    [Fact]
    public async Task CalculatorEstimatesAGivenStageTreeAndIcsTakesReminderMinutes()
    {
        var start = new DateTime(2030, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var estimate = await Json(await api.Client().PostAsJsonAsync("/tournaments/calculator", new
        {
            participantCount = 12, tablesCount = 3, startTime = start,
            schema = new { stages = new object[] { new { stage = "Groups", groupSize = 4, advance = 2 }, new { stage = "Playoff", setsToWin = 3 } } },
        }));
        // 3 groups of 4 play 3 * 6 = 18 matches, so the playoff makes up the remaining 6 of the
        // 24.
        Assert.Equal((24, "3x4"), ((int)estimate["matchCount"]!, (string)estimate["stages"]![0]!["note"]!));
        // The finish time is the start plus the estimated total minutes.
        Assert.Equal(start.AddMinutes((int)estimate["totalDurationMinutes"]!), (DateTime)estimate["finishTime"]!);
        var swiss = await Json(await api.Client().PostAsJsonAsync("/tournaments/calculator", new { participantCount = 8, tablesCount = 2 }));
        // With no schema the estimate uses a Swiss stage: 8 players play 4 matches a round, so 12
        // matches means 3 rounds.
        Assert.Equal(("Swiss", 12), ((string)swiss["stages"]![0]!["key"]!, (int)swiss["matchCount"]!));

        var p = await TournamentSeed.Players(1000, 1000);
        int id = await Published(p[0]);
        await Register(id, p[1]);
        // The alarms are given in minutes, so 90 gives an iCalendar trigger 90 minutes before the
        // start.
        Assert.Contains("TRIGGER:-PT90M", await api.Client(p[1]).GetStringAsync($"/tournaments/{id}/calendar.ics?alarms=90,1440"));
    }
}
