/*
 * Tests ladder tournaments through the API: sign-up with waitlists and pairs, start conditions and
 * rule changes, recording and deciding games, finishing with rating, and the background timer.
 * Ladder creates and publishes a ladder and registers players in the given order. Seats maps
 * player ids to participant ids, which the game endpoints and the draw use. Direct database
 * updates age records and start dates, so one run of the timer can be checked without waiting.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tests.Tournaments;

[Collection("api")]
public class LadderTests(ApiFixture api)
{
    private static async Task<JsonNode> Json(HttpResponseMessage response) => (await response.Content.ReadFromJsonAsync<JsonNode>())!;

    private static async Task<string> Code(HttpResponseMessage response) => (string)(await Json(response))["errorCode"]!;

    /// <summary>A published ladder of the organizer; the players sign up themselves (one at a time, so pairs form in order).</summary>
    private async Task<int> Ladder(int organizer, object? extra, params int[] players)
    {
        // extra is serialized to a JSON object first, so the ladder's own fields are set over
        // whatever options the test passes; null gives an empty object.
        var body = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(extra ?? new { }))!.AsObject();
        body["name"] = "Ladder " + Guid.NewGuid().ToString("N")[..6];
        body["tournamentType"] = "Ladder";
        // The start date lies five days ahead; the timer test moves it into the past to make a
        // ladder due.
        body["startDate"] = DateTime.UtcNow.AddDays(5).ToString("O");
        var client = api.Client(organizer);
        int id = (int)(await Json(await client.PostAsJsonAsync("/tournaments", body)))["id"]!;
        // Setting the status to Ready publishes the ladder, and players can register only after
        // that.
        await client.PutAsJsonAsync($"/tournaments/{id}", new { status = "Ready" });
        foreach (var p in players) await api.Client(p).PostAsJsonAsync($"/tournaments/{id}/ladder/register", new { handType = "Left" });
        return id;
    }

    private static async Task<int[]> Seats(int id, params int[] players)
    {
        await using var db = ApiFixture.Db();
        var rows = await db.Set<TournamentParticipantModel>().Where(p => p.TournamentId == id).ToListAsync();
        // Single throws if a player has no seat or more than one, and the result keeps the order
        // of the players argument.
        return players.Select(p => rows.Single(r => r.PlayerId == p).Id).ToArray();
    }

    [Fact]
    public async Task EvenOnlyLadderSeatsPlayersInPairsAndWaitlistsTheRest()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1100, 1200, 1300, 1400);
        // With evenOnly, a lone registrant waits for a partner even while seats are free, so the
        // first sign-up is waitlisted as a pair.
        int id = await Ladder(p[0], new { maxParticipants = 2, ladder = new { evenOnly = true } });
        string url = $"/tournaments/{id}/ladder/register";

        // The phone is stored in digits with a leading plus, and with rememberPhone it is also
        // saved on the player, as the database read below shows.
        var first = await Json(await api.Client(p[1]).PostAsJsonAsync(url, new { handType = "Left", contactPhone = "+7 (912) 345-67-89", rememberPhone = true }));
        Assert.Equal("Waitlisted", (string)first["status"]!);
        Assert.Equal((1, true, "+79123456789"), ((int)first["waitlistEntry"]!["position"]!, (bool)first["waitlistEntry"]!["pair"]!,
            (string)first["waitlistEntry"]!["contactPhone"]!));
        // Registering twice is a conflict, and a malformed phone is a bad request.
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client(p[1]).PostAsJsonAsync(url, new { handType = "Left" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Client(p[2]).PostAsJsonAsync(url, new { contactPhone = "12ab" })).StatusCode);

        // The second player is seated together with the one waiting; with no seats left the next one waits.
        var second = await Json(await api.Client(p[2]).PostAsJsonAsync(url, new { handType = "Left" }));
        Assert.Equal(("Registered", p[1]), ((string)second["status"]!, (int)second["pairedWithPlayerId"]!));
        Assert.True((bool)second["participant"]!["confirmed"]!);
        Assert.Equal("Waitlisted", (string)(await Json(await api.Client(p[3]).PostAsJsonAsync(url, new { handType = "Left" })))["status"]!);
        await using (var db = ApiFixture.Db())
            Assert.Equal("+79123456789", (await db.Set<PlayerModel>().FindAsync(p[1]))!.ContactPhone);

        // Without even-only, a player waiting for a free seat is in no pair.
        int full = await Ladder(p[0], new { maxParticipants = 2 }, p[1], p[2]);
        var waiting = await Json(await api.Client(p[3]).PostAsJsonAsync($"/tournaments/{full}/ladder/register", new { handType = "Left" }));
        Assert.False((bool)waiting["waitlistEntry"]!["pair"]!);

        // Rating bounds, closed access and a non-ladder refuse the sign-up.
        int bounded = await Ladder(p[0], new { maxRating = 1250 });
        // p[4] is rated 1300, above maxRating 1250.
        Assert.Equal("RatingOutOfRange", await Code(await api.Client(p[4]).PostAsJsonAsync($"/tournaments/{bounded}/ladder/register", new { handType = "Left" })));
        int closed = await Ladder(p[0], new { access = "Closed" });
        // Closed access gives 403, and the tournament from TournamentSeed is not a ladder.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[5]).PostAsJsonAsync($"/tournaments/{closed}/ladder/register", new { })).StatusCode);
        int cup = (int)(await TournamentSeed.Tournament(api, p[0], []))["id"]!;
        Assert.Equal("NotALadder", await Code(await api.Client(p[5]).PostAsJsonAsync($"/tournaments/{cup}/ladder/register", new { })));
    }

    [Fact]
    public async Task StartNeedsEnoughPlayersAndRulesChangeOnlyBeforeIt()
    {
        var p = await TournamentSeed.Players(1000, 1100, 1200, 1300, 1250);
        int id = await Ladder(p[0], new { minParticipants = 3 }, p[1], p[2]);
        string ladder = $"/tournaments/{id}/ladder";
        var organizer = api.Client(p[0]);

        // Two players are registered against a minimum of three, so the start fails and the detail
        // reads 2 < 3.
        var tooFew = await organizer.PostAsync($"{ladder}/start", null);
        Assert.Equal(HttpStatusCode.BadRequest, tooFew.StatusCode);
        Assert.Contains("2 < 3", (string)(await Json(tooFew))["detail"]!);
        // Only the organizer changes settings. autoConfirmDays 2 and setsInMatch 6 are refused,
        // while 3 and 5 are accepted.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).PutAsJsonAsync($"{ladder}/auto-start", new { autoStart = true })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PutAsJsonAsync($"{ladder}/auto-confirm", new { autoConfirmDays = 2 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PatchAsJsonAsync(ladder, new { setsInMatch = 6 })).StatusCode);
        Assert.Equal(3, (int)(await Json(await organizer.PutAsJsonAsync($"{ladder}/auto-confirm", new { autoConfirmDays = 3 })))["ladder"]!["autoConfirmDays"]!);
        Assert.True((bool)(await Json(await organizer.PutAsJsonAsync($"{ladder}/auto-start", new { autoStart = true })))["ladder"]!["autoStart"]!);
        // The patch sets only the fields it names; balance stays true although the patch leaves it
        // out.
        var rules = await Json(await organizer.PatchAsJsonAsync(ladder, new { setsInMatch = 5, seating = "Serpentine", tiebreak = false }));
        Assert.Equal((5, "Serpentine", false, true), ((int)rules["setsInMatch"]!, (string)rules["ladder"]!["seating"]!,
            (bool)rules["ladder"]!["tiebreak"]!, (bool)rules["ladder"]!["balance"]!));

        // Serpentine seats by rating over two rows: 1st and 4th, then 2nd and 3rd.
        foreach (var late in p[3..]) await api.Client(late).PostAsJsonAsync($"{ladder}/register", new { handType = "Left" });
        var started = await Json(await organizer.PostAsync($"{ladder}/start", null));
        Assert.Equal("InProgress", (string)started["status"]!);
        Assert.Equal(await Seats(id, p[3], p[1], p[4], p[2]), started["ladder"]!["draw"]!.AsArray().Select(x => (int)x!).ToArray());
        // Once started, the rules are fixed and a second start is refused.
        Assert.Equal("InvalidTournamentState", await Code(await organizer.PatchAsJsonAsync(ladder, new { balance = false })));
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PostAsync($"{ladder}/start", null)).StatusCode);
    }

    [Fact]
    public async Task GamesAreRecordedAndOnlyTheOpponentDecidesThem()
    {
        var p = await TournamentSeed.Players(1000, 1100, 1200, 1300);
        int id = await Ladder(p[0], null, p[1], p[2], p[3]);
        string games = $"/tournaments/{id}/ladder/games";
        var s = await Seats(id, p[1], p[2], p[3]);
        // Recording before the start is refused with InvalidTournamentState.
        Assert.Equal("InvalidTournamentState", await Code(await api.Client(p[1]).PostAsJsonAsync(games, new { opponentParticipantId = s[1], setsMine = 1 })));
        await api.Client(p[0]).PostAsync($"/tournaments/{id}/ladder/start", null);
        var recorder = api.Client(p[1]);

        // p[1] records against p[2] (s[1]). The batch then records two games against p[3] (s[2])
        // and one more against p[2].
        var one = await Json(await recorder.PostAsJsonAsync(games, new { opponentParticipantId = s[1], setsMine = 3, setsOpponent = 1 }));
        int g1 = (int)one["games"]![0]!["id"]!;
        Assert.Equal("Recorded", (string)one["games"]![0]!["status"]!);
        var batch = (await Json(await recorder.PostAsJsonAsync($"{games}/batch", new
        {
            items = new[] { new { opponentParticipantId = s[2], setsMine = 2, setsOpponent = 3 }, new { opponentParticipantId = s[2], setsMine = 1, setsOpponent = 0 },
                new { opponentParticipantId = s[1], setsMine = 0, setsOpponent = 1 } },
        })))["games"]!.AsArray().Select(g => (int)g!["id"]!).ToArray();
        Assert.Equal(3, batch.Length);

        // A whole batch is refused for one bad item; nobody records for another player or against himself.
        var bad = new { items = new[] { new { opponentParticipantId = s[1], setsMine = 1, setsOpponent = 0 }, new { opponentParticipantId = s[1], setsMine = 0, setsOpponent = 0 } } };
        Assert.Equal("InvalidSetsCount", await Code(await recorder.PostAsJsonAsync($"{games}/batch", bad)));
        // s[0] is the recorder's own seat, and the organizer p[0] has no seat at all.
        Assert.Equal("OpponentNotParticipant", await Code(await recorder.PostAsJsonAsync(games, new { opponentParticipantId = s[0], setsMine = 1 })));
        Assert.Equal("RecorderNotParticipant", await Code(await api.Client(p[0]).PostAsJsonAsync(games, new { opponentParticipantId = s[1], setsMine = 1 })));
        Assert.Equal(HttpStatusCode.BadRequest, (await recorder.PostAsJsonAsync($"{games}/batch", new { items = Array.Empty<object>() })).StatusCode);

        // Only the opponent decides a game: the recorder gets 403, and a second confirm is a
        // conflict. p[3] rejects batch[0] as NotPlayed. Only the recorder may delete batch[1], and
        // a second delete is a conflict.
        Assert.Equal(HttpStatusCode.Forbidden, (await recorder.PostAsync($"{games}/{g1}/confirm", null)).StatusCode);
        Assert.Equal("Confirmed", (string)(await Json(await api.Client(p[2]).PostAsync($"{games}/{g1}/confirm", null)))["status"]!);
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client(p[2]).PostAsync($"{games}/{g1}/confirm", null)).StatusCode);
        var rejected = await Json(await api.Client(p[3]).PostAsJsonAsync($"{games}/{batch[0]}/reject", new { reason = "NotPlayed" }));
        Assert.Equal(("Rejected", "NotPlayed"), ((string)rejected["status"]!, (string)rejected["rejectReason"]!));
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[3]).DeleteAsync($"{games}/{batch[1]}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await recorder.DeleteAsync($"{games}/{batch[1]}")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await recorder.DeleteAsync($"{games}/{batch[1]}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await recorder.PostAsync($"{games}/99999999/confirm", null)).StatusCode);

        // Confirm-all takes only what awaits the caller; nothing is rated before the finish.
        var all = (await Json(await api.Client(p[2]).PostAsync($"{games}/confirm-all", null))).AsArray();
        Assert.Equal([batch[2]], all.Select(g => (int)g!["id"]!).ToArray());
        var t = await api.Client().GetFromJsonAsync<JsonObject>($"/tournaments/{id}?includeLadders=true");
        Assert.Equal(["Confirmed", "Confirmed", "Rejected", "Void"], t!["ladderGames"]!.AsArray().Select(g => (string)g!["status"]!).Order().ToArray());
        Assert.All(t["ladderGames"]!.AsArray(), g => Assert.Null(g!["gameId"]));
    }

    [Fact]
    public async Task FinishRatesTheConfirmedGamesAsTheRegistrationModeSays()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1000, 1000, 1000);
        int id = await Ladder(p[0], null, p[1], p[2], p[3]);
        var s = await Seats(id, p[1], p[2], p[3]);
        var organizer = api.Client(p[0]);
        string ladder = $"/tournaments/{id}/ladder";
        await organizer.PostAsync($"{ladder}/start", null);
        var recorder = api.Client(p[1]);
        // Against p[2], p[1] records 2:1 and 1:0; against p[3], he records 0:1. p[2] confirms his
        // two, while p[3]'s stays pending.
        var recorded = (await Json(await recorder.PostAsJsonAsync($"{ladder}/games/batch", new
        {
            items = new[] { new { opponentParticipantId = s[1], setsMine = 2, setsOpponent = 1 }, new { opponentParticipantId = s[1], setsMine = 1, setsOpponent = 0 },
                new { opponentParticipantId = s[2], setsMine = 0, setsOpponent = 1 } },
        })))["games"]!.AsArray().Select(g => (int)g!["id"]!).ToList();
        await api.Client(p[2]).PostAsync($"{ladder}/games/confirm-all", null);

        await organizer.PostAsJsonAsync($"/tournaments/{id}/co-organizers", new { playerId = p[4], canFinish = false });
        // A co-organizer without canFinish gets 403, and so does a plain participant; once
        // canFinish is granted, p[4] may finish.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[4]).PostAsync($"{ladder}/finish", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await recorder.PostAsync($"{ladder}/finish", null)).StatusCode);
        await organizer.PatchAsJsonAsync($"/tournaments/{id}/co-organizers/{p[4]}", new { canFinish = true });
        var finished = await Json(await api.Client(p[4]).PostAsJsonAsync($"{ladder}/finish", new { autoConfirmDays = 1, regMode = "SelfOnly" }));
        Assert.Equal(("Finished", "SelfOnly"), ((string)finished["status"]!, (string)finished["ladder"]!["regMode"]!));
        Assert.NotNull(finished["ladder"]!["autoConfirmAt"]);

        // The two confirmed records of one side make one rated game; the pending one is rated once its opponent confirms.
        var pair = finished["ladderPairs"]!.AsArray().Single(x => (int)x!["participant2"]! == s[1] || (int)x!["participant1"]! == s[1])!;
        Assert.True((bool)pair["registered"]!);
        await using (var db = ApiFixture.Db())
        {
            var rated = await db.Set<TournamentLadderGameModel>().Include(g => g.Game).Where(g => recorded.Contains(g.Id)).OrderBy(g => g.Id).ToListAsync();
            Assert.Equal(rated[0].GameId, rated[1].GameId);
            Assert.Equal((3m, 1m), (rated[0].Game!.Score1, rated[0].Game!.Score2));
            Assert.True(rated[0].Game!.RatingDelta1 > 0);
            Assert.Null(rated[2].GameId);
            Assert.Equal(1000 + rated[0].Game!.RatingDelta1, (await db.Hands.SingleAsync(h => h.PlayerId == p[1])).Rating);
        }
        // p[3]'s late confirm rates that record, and the recorder lost it, so his delta is
        // negative. Finishing a second time is refused.
        var late = await Json(await api.Client(p[3]).PostAsync($"{ladder}/games/{recorded[2]}/confirm", null));
        Assert.True((int)late["ratingDeltaRecorder"]! < 0);
        Assert.Equal("InvalidTournamentState", await Code(await organizer.PostAsync($"{ladder}/finish", null)));
    }

    [Fact]
    public async Task TheTimerConfirmsOldPendingGamesAndStartsDueLadders()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1000);
        // id auto-confirms records after one day, due starts itself, and idle has neither setting.
        int id = await Ladder(p[0], new { ladder = new { autoConfirmDays = 1 } }, p[1], p[2]);
        int due = await Ladder(p[0], new { ladder = new { autoStart = true } }, p[1], p[2]);
        int idle = await Ladder(p[0], null, p[1], p[2]);
        var s = await Seats(id, p[1], p[2]);
        await api.Client(p[0]).PostAsync($"/tournaments/{id}/ladder/start", null);
        var recorded = (await Json(await api.Client(p[1]).PostAsJsonAsync($"/tournaments/{id}/ladder/games/batch", new
        {
            items = new[] { new { opponentParticipantId = s[1], setsMine = 1, setsOpponent = 0 }, new { opponentParticipantId = s[1], setsMine = 0, setsOpponent = 1 } },
        })))["games"]!.AsArray().Select(g => (int)g!["id"]!).ToList();
        // SelfOnly rates no auto-confirmed record.
        await api.Client(p[0]).PostAsJsonAsync($"/tournaments/{id}/ladder/finish", new { regMode = "SelfOnly" });
        await using (var db = ApiFixture.Db())
        {
            // Only recorded[0] is aged two days, past the one-day limit. Both due and idle now
            // start in the past, but only due has autoStart.
            await db.Set<TournamentLadderGameModel>().Where(g => g.Id == recorded[0]).ExecuteUpdateAsync(x => x.SetProperty(g => g.CreatedAt, DateTime.UtcNow.AddDays(-2)));
            await db.Set<TournamentModel>().Where(t => t.Id == due || t.Id == idle)
                .ExecuteUpdateAsync(x => x.SetProperty(t => t.StartDate, DateTime.UtcNow.AddMinutes(-1)));
        }

        // The timer is taken from the registered hosted services and run once by hand, instead of
        // on its schedule.
        var timer = api.Services.GetServices<IHostedService>().OfType<LadderTimerService>().Single();
        await timer.RunOnceAsync(CancellationToken.None);

        await using (var db = ApiFixture.Db())
        {
            var statuses = await db.Set<TournamentLadderGameModel>().Where(g => recorded.Contains(g.Id)).OrderBy(g => g.Id).Select(g => new { g.Status, g.GameId }).ToListAsync();
            // The GameIds are null, so each entry formats as its status followed by an empty
            // value: recorded[0] is AutoConfirmed and recorded[1] still Recorded.
            Assert.Equal("AutoConfirmed:,Recorded:", string.Join(",", statuses.Select(g => $"{g.Status}:{g.GameId}")));
            var ladders = await db.Set<TournamentModel>().Where(t => t.Id == due || t.Id == idle).OrderBy(t => t.Id).Select(t => t.Status).ToListAsync();
            Assert.Equal([TournamentStatus.InProgress, TournamentStatus.Ready], ladders);
        }
    }
}
