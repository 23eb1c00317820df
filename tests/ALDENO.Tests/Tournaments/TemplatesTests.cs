/*
 * Exercises the tournament-template endpoints over HTTP, with clients acting as seeded players.
 * Json and Mine read responses: Mine lists the templates the caller can see under /me. The first
 * test follows one personal template through create, edit, use, list and delete. The second covers
 * club templates tied to a venue: who may create, delete and see them, and a cap on how many
 * templates one author keeps.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests.Tournaments;

[Collection("api")]
public class TemplatesTests(ApiFixture api)
{
    private static async Task<JsonNode> Json(HttpResponseMessage response) => (await response.Content.ReadFromJsonAsync<JsonNode>())!;

    /// <summary>
    /// Lists only the templates the calling player can see, which the tests use to check ownership
    /// and visibility.
    /// </summary>
    private static async Task<JsonArray> Mine(HttpClient client) => (await client.GetFromJsonAsync<JsonArray>("/me/tournament-templates"))!;

    [Fact]
    public async Task TemplatesAreSavedListedEditedUsedAndDeleted()
    {
        var p = await TournamentSeed.Players(1000);
        var me = api.Client(p[0]);
        // A post with no kind, the name F and empty data is expected to be refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await me.PostAsJsonAsync("/tournament-templates", new { name = "F", data = new { } })).StatusCode);
        var saved = await Json(await me.PostAsJsonAsync("/tournament-templates",
            new { name = " Friday cup ", kind = "Tournament", data = new { plan = new { stages = Array.Empty<object>() }, maxParticipants = 12 } }));
        int id = (int)saved["id"]!;
        // The stored name has its spaces trimmed, and with no scope given the template is
        // Personal.
        Assert.Equal(("Friday cup", "Personal", 12), ((string)saved["name"]!, (string)saved["scope"]!, (int)saved["data"]!["maxParticipants"]!));

        // A patch that sends only the name and kind leaves the stored data, including
        // maxParticipants 12, as it was.
        var edited = await Json(await me.PatchAsJsonAsync($"/tournament-templates/{id}", new { name = "Friday ladder", kind = "Ladder" }));
        Assert.Equal(("Friday ladder", "Ladder", 12), ((string)edited["name"]!, (string)edited["kind"]!, (int)edited["data"]!["maxParticipants"]!));
        Assert.Equal(HttpStatusCode.NoContent, (await me.PostAsync($"/tournament-templates/{id}/use", null)).StatusCode);
        var listed = (await Mine(me)).Single()!;
        // The single use call raised the uses count to 1.
        Assert.Equal((id, 1), ((int)listed["id"]!, (int)listed["uses"]!));

        Assert.Equal(HttpStatusCode.NoContent, (await me.DeleteAsync($"/tournament-templates/{id}")).StatusCode);
        Assert.Empty(await Mine(me));
        // Deleting the same id a second time finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await me.DeleteAsync($"/tournament-templates/{id}")).StatusCode);
    }

    [Fact]
    public async Task ClubTemplatesBelongToTheVenueOwnerAndRepresentativesAndAnAuthorKeepsFifty()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1000);
        var (owner, other) = (api.Client(p[0]), api.Client(p[1]));
        // The venue belongs to p[0]. p[1] is a stranger until it is made a representative later.
        var venue = new VenueModel { Name = "Club " + p[0], OwnerUserId = p[0] };
        await using (var db = ApiFixture.Db())
        {
            db.Add(venue);
            // 50 templates are written straight to the database for p[2], so its next template
            // through the API hits the cap.
            db.AddRange(Enumerable.Range(0, 50).Select(i => new TournamentTemplateModel { Name = "T" + i, AuthorId = p[2] }));
            await db.SaveChangesAsync();
        }
        var club = await Json(await owner.PostAsJsonAsync("/tournament-templates", new { name = "Club night", scope = "Club", venueId = venue.Id, data = new { } }));
        Assert.Equal(venue.Name, (string)club["venueName"]!);
        Assert.Equal("VenueAccessDenied", (string)(await Json(await other.PostAsJsonAsync("/tournament-templates",
            new { name = "Mine now", scope = "Club", venueId = venue.Id, data = new { } })))["errorCode"]!);
        // An unknown venue id gives 404 instead of the access error.
        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsJsonAsync("/tournament-templates",
            new { name = "Nowhere", scope = "Club", venueId = -1, data = new { } })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await other.DeleteAsync($"/tournament-templates/{club["id"]}")).StatusCode);
        Assert.Empty(await Mine(other));

        int personal = (int)(await Json(await owner.PostAsJsonAsync("/tournament-templates", new { name = "Just mine", data = new { } })))["id"]!;
        // Another player's personal template answers 404 to a stranger.
        Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync($"/tournament-templates/{personal}/use", null)).StatusCode);
        // The owner sees both the club template and the personal one.
        Assert.Equal(2, (await Mine(owner)).Count);

        // A representative of the venue keeps its club templates too.
        await using (var db = ApiFixture.Db())
        {
            db.Add(new VenueRepresentativeModel { VenueId = venue.Id, PlayerId = p[1], CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // After it becomes a representative, p[1] sees the club template and not the owner's
        // personal one.
        Assert.Equal((int)club["id"]!, (int)(await Mine(other)).Single()!["id"]!);

        Assert.Equal(HttpStatusCode.Conflict, (await api.Client(p[2]).PostAsJsonAsync("/tournament-templates", new { name = "One more", data = new { } })).StatusCode);
    }
}
