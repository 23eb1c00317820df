using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests.Tournaments;

[Collection("api")]
public class TournamentRosterTests(ApiFixture api)
{
    private readonly IServiceProvider _started = api.Services;

    private static async Task<JsonNode> Json(HttpResponseMessage response) => (await response.Content.ReadFromJsonAsync<JsonNode>())!;

    private static string Code(JsonNode error) => (string)error["errorCode"]!;

    private async Task<int> Published(int organizer, object? extra = null)
    {
        var body = System.Text.Json.JsonSerializer.SerializeToNode(extra ?? new { })!.AsObject();
        body["tournamentType"] = "RoundRobin";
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
        var register = new { handType = "Left", contactPhone = "+7 (900) 123-45-67", rememberPhone = true };
        Assert.Equal("ProfileInvalid", Code(await Json(await api.Client(p[1]).PostAsJsonAsync(Url("register"), register with { contactPhone = "12ab" }))));
        var me = await Json(await api.Client(p[1]).PostAsJsonAsync(Url("register"), register));
        Assert.Equal(("+79001234567", true), ((string)me["contactPhone"]!, (bool)me["confirmed"]!));
        await using (var db = ApiFixture.Db())
            Assert.Equal("+79001234567", (await db.Set<PlayerModel>().SingleAsync(x => x.Id == p[1])).ContactPhone);
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client(p[1]).PostAsJsonAsync(Url("register"), new { })).StatusCode);

        // A seat is free, so there is no waitlist yet; once full, players queue in the order they came.
        Assert.Equal("NoVacancyToWait", Code(await Json(await api.Client(p[2]).PostAsJsonAsync(Url("waitlist"), new { }))));
        await api.Client(p[2]).PostAsJsonAsync(Url("register"), new { });
        Assert.Equal("TournamentFull", Code(await Json(await api.Client(p[3]).PostAsJsonAsync(Url("register"), new { }))));
        Assert.Equal(1, (int)(await Json(await api.Client(p[3]).PostAsJsonAsync(Url("waitlist"), new { })))["position"]!);
        Assert.Equal(2, (int)(await Json(await api.Client(p[4]).PostAsJsonAsync(Url("waitlist"), new { })))["position"]!);
        Assert.Equal(HttpStatusCode.NoContent, (await api.Client(p[4]).DeleteAsync(Url("waitlist/me"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client(p[4]).DeleteAsync(Url("waitlist/me"))).StatusCode);
        await api.Client(p[4]).PostAsJsonAsync(Url("waitlist"), new { });
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).DeleteAsync(Url($"waitlist/{p[4]}"))).StatusCode);
        var organizer = api.Client(p[0]);
        Assert.Equal(HttpStatusCode.NoContent, (await organizer.DeleteAsync(Url($"waitlist/{p[4]}"))).StatusCode);

        Assert.Equal("RosterFull", Code(await Json(await organizer.PostAsync(Url($"waitlist/{p[3]}/promote"), null))));
        var promoted = await organizer.PostAsJsonAsync(Url($"waitlist/{p[3]}/promote"), new { overLimit = true });
        Assert.Equal(p[3], (int)(await Json(promoted))["playerId"]!);
        var cut = await Json(await organizer.GetAsync(Url("limit-cut?maxParticipants=2")));
        Assert.Equal((1, $"[{p[1]},{p[2]}]"), ((int)cut["overflow"]!, new JsonArray(cut["players"]!.AsArray().Select(x => (JsonNode)(int)x!["playerId"]!).ToArray()).ToJsonString()));
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).GetAsync(Url("limit-cut?maxParticipants=2"))).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await api.Client(p[2]).DeleteAsync(Url("register"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client(p[2]).DeleteAsync(Url("register"))).StatusCode);
        var left = (await api.Client().GetFromJsonAsync<JsonArray>(Url("participants")))!;
        Assert.False((bool)left.Single(x => (int)x!["playerId"]! == p[2])!["isActive"]!);
    }

    [Fact]
    public async Task ClosedAndRatedTournamentsKeepPlayersOut()
    {
        var p = await TournamentSeed.Players(1000, 1000);
        int closed = await Published(p[0], new { access = "Closed" });
        Assert.Equal("ClosedTournament", Code(await Json(await api.Client(p[1]).PostAsJsonAsync($"/tournaments/{closed}/register", new { }))));
        int rated = await Published(p[0], new { minRating = 1200 });
        Assert.Equal("RatingOutOfBounds", Code(await Json(await api.Client(p[1]).PostAsJsonAsync($"/tournaments/{rated}/register", new { }))));
        int draft = (int)(await TournamentSeed.Tournament(api, p[0], []))["id"]!;
        Assert.Equal("RegistrationClosed", Code(await Json(await api.Client(p[1]).PostAsJsonAsync($"/tournaments/{draft}/register", new { }))));
    }

    [Fact]
    public async Task OrganizerSetsSeedsPaymentsAndClearsTheDeclinedList()
    {
        var p = await TournamentSeed.Players(1000, 1000, 1000, 1000);
        int id = await Published(p[0]);
        var organizer = api.Client(p[0]);
        int pid = (int)(await Json(await api.Client(p[1]).PostAsJsonAsync($"/tournaments/{id}/register", new { })))["id"]!;
        string Url(string path) => $"/tournaments/{id}/participants/{pid}/{path}";
        Assert.Equal(1800, (int)(await Json(await organizer.PutAsJsonAsync(Url("seed-rating"), new { seedRating = 1800 })))["seedRating"]!);
        Assert.Equal(HttpStatusCode.BadRequest, (await organizer.PutAsJsonAsync(Url("seed-rating"), new { seedRating = 50 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).PutAsJsonAsync(Url("seed-rating"), new { seedRating = 1500 })).StatusCode);
        Assert.True((bool)(await Json(await organizer.PatchAsJsonAsync(Url("paid"), new { paid = true })))["paid"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).PatchAsJsonAsync(Url("paid"), new { paid = false })).StatusCode);

        // A player who withdraws stays on the declined list until a manager drops the row.
        int other = (int)(await Json(await api.Client(p[2]).PostAsJsonAsync($"/tournaments/{id}/register", new { })))["id"]!;
        Assert.True((bool)(await Json(await api.Client(p[2]).DeleteAsync($"/tournaments/{id}/participants/{other}")))["declined"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(p[1]).DeleteAsync($"/tournaments/{id}/declined/{p[2]}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await organizer.DeleteAsync($"/tournaments/{id}/declined/{p[2]}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await organizer.DeleteAsync($"/tournaments/{id}/declined/{p[2]}")).StatusCode);
        var removal = await Json(await organizer.DeleteAsync($"/tournaments/{id}/participants/{pid}"));
        Assert.Equal((false, true, 0), ((bool)removal["declined"]!, (bool)removal["hard"]!, removal["participants"]!.AsArray().Count));

        // After the start seeds are fixed.
        var started = await TournamentSeed.Tournament(api, p[0], p[1..], "RoundRobin");
        int first = (int)started["participants"]![0]!["id"]!;
        Assert.Equal("TournamentStateConflict", Code(await Json(await organizer.PutAsJsonAsync(
            $"/tournaments/{started["id"]}/participants/{first}/seed-rating", new { seedRating = 1500 }))));
    }

    [Fact]
    public async Task CalculatorEstimatesAGivenStageTreeAndIcsTakesReminderMinutes()
    {
        var estimate = await Json(await api.Client().PostAsJsonAsync("/tournaments/calculator", new
        {
            participantCount = 12, tablesCount = 3, startTime = new DateTime(2030, 1, 1, 10, 0, 0, DateTimeKind.Utc),
            schema = new { stages = new object[] { new { stage = "Groups", groupSize = 4, advance = 2 }, new { stage = "Playoff", setsToWin = 3 } } },
        }));
        Assert.Equal((24, "Groups", "3x4"), ((int)estimate["matchCount"]!, (string)estimate["stages"]![0]!["key"]!, (string)estimate["stages"]![0]!["note"]!));
        Assert.Equal(new DateTime(2030, 1, 1, 10, 0, 0, DateTimeKind.Utc).AddMinutes((int)estimate["totalDurationMinutes"]!),
            (DateTime)estimate["finishTime"]!);
        var swiss = await Json(await api.Client().PostAsJsonAsync("/tournaments/calculator", new { participantCount = 8, tablesCount = 2 }));
        Assert.Equal(("Swiss", 12), ((string)swiss["stages"]![0]!["key"]!, (int)swiss["matchCount"]!));

        var p = await TournamentSeed.Players(1000, 1000);
        int id = await Published(p[0]);
        var player = api.Client(p[1]);
        await player.PostAsJsonAsync($"/tournaments/{id}/register", new { });
        Assert.Contains("TRIGGER:-PT90M", await player.GetStringAsync($"/tournaments/{id}/calendar.ics?alarms=90,1440"));
        Assert.Equal(HttpStatusCode.BadRequest, (await player.GetAsync($"/tournaments/{id}/calendar.ics?alarms=1,2,3,4")).StatusCode);
    }
}
