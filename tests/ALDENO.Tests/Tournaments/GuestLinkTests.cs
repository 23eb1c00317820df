/*
 * Covers linking a guest participant of a tournament to a registered player: the player's link
 * requests, the organizer's decisions, a preview of the rating effect and the link itself.
 * GuestWithGame builds the common start through the API plus one direct database update. Each test
 * then calls the endpoints as organizer, player or admin. Recalculate mode replays the guest's
 * games from the player's rating. Append mode keeps the player's rating, as when he has later
 * games or the tournament is too old.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tests.Tournaments;

[Collection("api")]
public class GuestLinkTests(ApiFixture api)
{
    /// <summary>
    /// Error responses carry errorCode and detail fields, which the tests read from this node.
    /// </summary>
    private static async Task<JsonNode> Json(HttpResponseMessage response) => (await response.Content.ReadFromJsonAsync<JsonNode>())!;

    /// <summary>A running tournament of p[0] where a guest (seed 1300) beat p[1] 3:0 in a rated game; p[2] (1200) may claim the guest.</summary>
    private async Task<(int Id, int Guest, int[] P)> GuestWithGame()
    {
        // The players have ratings 1000, 1100 and 1200. p[0] organizes, p[1] is entered when the
        // tournament is created, and the guest is added next.
        var p = await TournamentSeed.Players(1000, 1100, 1200);
        int id = (int)(await TournamentSeed.Tournament(api, p[0], [p[1]]))["id"]!;
        var organizer = api.Client(p[0]);
        int guest = (int)(await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/participants/guest",
            new { name = "Guest " + id, handType = "Left", seedRating = 1300 })))["id"]!;
        // A round robin of two participants on one table has a single match, taken as the first in
        // the list.
        var started = await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/start", new { tournamentType = "RoundRobin", tablesCount = 1 }));
        int matchId = (int)started["matches"]![0]!["id"]!;
        // The match may list the guest on either side. The direct update therefore puts the 3:0 on
        // the guest's side and marks the result as awaiting confirmation, so the organizer's
        // confirm call can rate it.
        bool guestFirst = (int)started["matches"]![0]!["participant1Id"]! == guest;
        await using (var db = ApiFixture.Db())
            await db.Set<TournamentMatchModel>().Where(m => m.Id == matchId).ExecuteUpdateAsync(s => s
                .SetProperty(m => m.Status, TournamentMatchStatus.ResultPendingConfirmation)
                .SetProperty(m => m.Score1, guestFirst ? 3m : 0m).SetProperty(m => m.Score2, guestFirst ? 0m : 3m));
        Assert.Equal(HttpStatusCode.OK, (await organizer.PostAsync($"/tournaments/{id}/matches/{matchId}/confirm", null)).StatusCode);
        return (id, guest, p);
    }

    [Fact]
    public async Task PlayerAsksOrganizerDecidesAndTheLinkGivesTheGuestsResultsToThePlayer()
    {
        var (id, guest, p) = await GuestWithGame();
        var (organizer, player) = (api.Client(p[0]), api.Client(p[2]));
        string requests = $"/tournaments/{id}/participants/{guest}/link-requests";
        // The player's first request is created (201) and pending. Another request while it is
        // pending is a duplicate. He may withdraw his own request (204), and once the organizer
        // rejects one, new requests are refused as declined.
        var response = await player.PostAsync(requests, null);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var first = await Json(response);
        Assert.Equal(("Pending", p[2]), ((string)first["status"]!, (int)first["player"]!["id"]!));
        Assert.Equal("LinkGuestDuplicateRequest", (string)(await Json(await player.PostAsync(requests, null)))["errorCode"]!);
        Assert.Equal(HttpStatusCode.NoContent, (await player.DeleteAsync($"/tournaments/{id}/link-requests/{(int)first["id"]!}")).StatusCode);
        int second = (int)(await Json(await player.PostAsync(requests, null)))["id"]!;
        // Only the organizer may reject, and rejecting the same request twice is a conflict.
        Assert.Equal(HttpStatusCode.Forbidden, (await player.PostAsync($"/tournaments/{id}/link-requests/{second}/reject", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await organizer.PostAsync($"/tournaments/{id}/link-requests/{second}/reject", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await organizer.PostAsync($"/tournaments/{id}/link-requests/{second}/reject", null)).StatusCode);
        Assert.Equal("LinkGuestRequestDeclined", (string)(await Json(await player.PostAsync(requests, null)))["errorCode"]!);

        // The player previews the link to himself: the guest's win re-rated from his 1200.
        var preview = await Json(await player.GetAsync($"/tournaments/{id}/participants/{guest}/link-preview?playerId={p[2]}"));
        Assert.Equal(("Recalculate", 1, 1, 0, 1200), ((string)preview["mode"]!, (int)preview["games"]!, (int)preview["wins"]!,
            (int)preview["losses"]!, (int)preview["ratingBefore"]!));
        int after = (int)preview["ratingAfter"]!;
        Assert.True(after > 1200);

        string name;
        // The player's generated name is read back so the candidate search finds exactly him. The
        // player himself may not search candidates.
        await using (var db = ApiFixture.Db()) name = (await db.Players.SingleAsync(x => x.Id == p[2])).Name!;
        var candidates = await Json(await organizer.GetAsync($"/tournaments/{id}/participants/{guest}/link-candidates?q={name}"));
        Assert.Equal(p[2], (int)candidates.AsArray().Single()!["player"]!["id"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await player.GetAsync($"/tournaments/{id}/participants/{guest}/link-candidates?q={name}")).StatusCode);

        // A direct organizer link is recorded with via Organizer and the same ratingAfter as the
        // preview. The match then names p[2] as a side, his hand holds the new rating with 11
        // games, and a game of this tournament exists for that hand.
        var linked = await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/participants/{guest}/link", new { playerId = p[2] }));
        Assert.Equal((p[2], "Recalculate", "Organizer", after), ((int)linked["playerId"]!, (string)linked["linkedFrom"]!["mode"]!,
            (string)linked["linkedFrom"]!["via"]!, (int)linked["linkedFrom"]!["ratingAfter"]!));
        var match = (await api.Client().GetFromJsonAsync<JsonArray>($"/tournaments/{id}/matches"))![0]!;
        Assert.Contains(p[2], new[] { (int)match["participant1PlayerId"]!, (int)match["participant2PlayerId"]! });
        await using (var db = ApiFixture.Db())
        {
            var hand = await db.Hands.SingleAsync(h => h.PlayerId == p[2]);
            Assert.Equal((after, 11), (hand.Rating, hand.Games));
            Assert.True(await db.Set<GameModel>().AnyAsync(g => g.TournamentId == id && (g.PlayerHand1Id == hand.Id || g.PlayerHand2Id == hand.Id)));
        }
        // A guest can be linked only once, so a second link is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await organizer.PostAsJsonAsync($"/tournaments/{id}/participants/{guest}/link", new { playerId = p[2] })).StatusCode);
    }

    [Fact]
    public async Task LaterGamesOrAClosedWindowAppendWithoutRecalculation()
    {
        // The extra game is confirmed five minutes from now, after the guest's game. The preview
        // therefore switches to Append with PlayerHasLaterGames, and ratingAfter stays 1200.
        var (id, guest, p) = await GuestWithGame();
        var organizer = api.Client(p[0]);
        // The player played a rated game after the guest's one: his rating cannot be replayed.
        await using (var db = ApiFixture.Db())
        {
            var hands = await db.Hands.Where(h => h.PlayerId == p[2] || h.PlayerId == p[1]).ToListAsync();
            db.Add(new GameModel
            {
                PlayerHand1Id = hands.Single(h => h.PlayerId == p[2]).Id, PlayerHand2Id = hands.Single(h => h.PlayerId == p[1]).Id, Score1 = 3,
                SubmitDate = DateTime.UtcNow, ConfirmDate = DateTime.UtcNow.AddMinutes(5), IsConfirmed1 = true, IsConfirmed2 = true,
            });
            await db.SaveChangesAsync();
        }
        var preview = await Json(await organizer.GetAsync($"/tournaments/{id}/participants/{guest}/link-preview?playerId={p[2]}"));
        Assert.Equal(("Append", "PlayerHasLaterGames", 1200), ((string)preview["mode"]!, (string)preview["appendReason"]!, (int)preview["ratingAfter"]!));
        // p[1] already plays in this tournament, so he cannot take over the guest.
        Assert.Equal("LinkGuestAlreadyParticipant", (string)(await Json(await organizer.PostAsJsonAsync(
            $"/tournaments/{id}/participants/{guest}/link", new { playerId = p[1] })))["errorCode"]!);
        int request = (int)(await Json(await api.Client(p[2]).PostAsync($"/tournaments/{id}/participants/{guest}/link-requests", null)))["id"]!;
        // Linking by requestId approves that request and records via Request. Append keeps rating
        // 1200, while the game count still becomes 11.
        var linked = await Json(await organizer.PostAsJsonAsync($"/tournaments/{id}/participants/{guest}/link", new { requestId = request }));
        Assert.Equal((p[2], "Append", "Request"), ((int)linked["playerId"]!, (string)linked["linkedFrom"]!["mode"]!, (string)linked["linkedFrom"]!["via"]!));
        await using (var db = ApiFixture.Db())
        {
            Assert.Equal((1200, 11), await db.Hands.Where(h => h.PlayerId == p[2]).Select(h => ValueTuple.Create(h.Rating, h.Games)).SingleAsync());
            Assert.Equal(GuestLinkRequestStatus.Approved, (await db.Set<TournamentGuestLinkRequestModel>().SingleAsync(r => r.Id == request)).Status);
        }

        // Eight days after the results only an admin links, and without recalculation.
        var (old, oldGuest, q) = await GuestWithGame();
        // The second tournament is Finished with results published eight days ago. Its organizer
        // then gets LinkGuestTournamentTooOld, and the player's request is a bad request. An admin
        // (p[1] of the first tournament, given the Admin role) sees TournamentTooOld in a preview
        // without playerId and can still link, in Append mode.
        await using (var db = ApiFixture.Db())
            await db.Set<TournamentModel>().Where(t => t.Id == old).ExecuteUpdateAsync(s => s
                .SetProperty(t => t.Status, TournamentStatus.Finished).SetProperty(t => t.ResultsPublishedAt, DateTime.UtcNow.AddDays(-8)));
        string link = $"/tournaments/{old}/participants/{oldGuest}/link";
        Assert.Equal("LinkGuestTournamentTooOld", (string)(await Json(await api.Client(q[0]).PostAsJsonAsync(link, new { playerId = q[2] })))["errorCode"]!);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Client(q[2]).PostAsync($"/tournaments/{old}/participants/{oldGuest}/link-requests", null)).StatusCode);
        var admin = api.Client(p[1], "Admin");
        Assert.Equal("TournamentTooOld", (string)(await Json(await admin.GetAsync($"/tournaments/{old}/participants/{oldGuest}/link-preview")))["appendReason"]!);
        Assert.Equal("Append", (string)(await Json(await admin.PostAsJsonAsync(link, new { playerId = q[2] })))["linkedFrom"]!["mode"]!);
    }
}
