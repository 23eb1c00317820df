/*
 * Tests the rating tops, player and chat search, and the sitemap over HTTP, against rows that
 * TopSeed and GameSeed write straight into the database. Each test takes its own random spot or
 * new chat, so its players don't mix with those of other tests in the shared api collection.
 * Responses are read as loose JSON nodes. The full top comes back as an object keyed by position,
 * which Players turns into an ordered array of player ids.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.Tests.Games;

namespace ALDENO.Tests.Tops;

[Collection("api")]
public class TopTests(ApiFixture api)
{
    /// <summary>
    /// The keys are position strings, so they are parsed to int before sorting; as strings, "10"
    /// would sort before "2".
    /// </summary>
    private static int[] Players(JsonObject page) => page["top"]!.AsObject().OrderBy(t => int.Parse(t.Key)).Select(t => (int)t.Value!["playerId"]!).ToArray();

    [Fact]
    public async Task FullTopRanksRatedHandsNearbyAndStoresTheCallersPlace()
    {
        // Within 50 km of spot are best, me and mid, all three 0.01 degrees of longitude apart.
        // The unrated newbie drops out, and the 2000 hand one degree east is outside the radius.
        // Ranked 1700, 1500, 1300, page 1 of size 2 holds best and mid, me is at position 3, and 3
        // players make 2 pages.
        var spot = TopSeed.Spot();
        var near = (spot.Lon + 0.01, spot.Lat);
        var best = await TopSeed.Hand(1700, near);
        var me = await TopSeed.Hand(1300, spot);
        var mid = await TopSeed.Hand(1500, near);
        await TopSeed.Hand(1900, near, rated: false, games: 5); // newbie
        await TopSeed.Hand(2000, (spot.Lon + 1, spot.Lat)); // about 100 km away

        var response = await api.Client(me.PlayerId).PostAsJsonAsync("/Top/full", new
        {
            playerId = me.PlayerId, currentPage = 1, pageSize = 2, location = new { longitude = spot.Lon, latitude = spot.Lat }, distanceKm = 50,
        });
        var page = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal(new[] { best.PlayerId, mid.PlayerId }, Players(page));
        Assert.Equal(new[] { 3 }, page["playerPositions"]!.AsArray().Select(p => (int)p!));
        Assert.Equal((3, 2), ((int)page["pageInfo"]!["totalCount"]!, (int)page["pageInfo"]!["totalPages"]!));

        // Posting a location also stores it as the caller's place; X of the stored point is the
        // longitude and Y the latitude.
        await using var db = ApiFixture.Db();
        var stored = (await db.Players.SingleAsync(p => p.Id == me.PlayerId)).Location!;
        Assert.Equal((spot.Lon, spot.Lat), (stored.X, stored.Y));
    }

    [Fact]
    public async Task ObsoleteFullTopFindsThePlayersPageWithoutAPlace()
    {
        // No place is given, so the ranking covers all rated hands. With pageSize 1, the player's
        // position is also the page number that holds him, which the second request uses.
        var hand = await TopSeed.Hand(1234);
        var first = await api.Client(hand.PlayerId).GetFromJsonAsync<JsonObject>($"/Top/full?playerId={hand.PlayerId}&pageSize=1");
        var position = (int)first!["playerPositions"]![0]!;
        var page = await api.Client(hand.PlayerId).GetFromJsonAsync<JsonObject>($"/Top/full?playerId={hand.PlayerId}&pageSize=1&currentPage={position}");
        Assert.Equal(new[] { hand.PlayerId }, Players(page!));
    }

    [Fact]
    public async Task ActiveTopOfAChatSumsTheIntervalsDeltasAndNoneGivesTheChatTable()
    {
        // Game moves its first hand by delta and its second by -delta. Over a week, a gets +12,
        // -7, +5 and +9, which is 19; b gets -12 + 7 = -5 and newbie -5. The outsider is not in
        // the chat and is not listed, and idle's only game, 20 days ago, is outside the week.
        var chat = await GameSeed.Chat();
        var a = await TopSeed.Hand(1600, chat: chat);
        var b = await TopSeed.Hand(1400, chat: chat);
        var idle = await TopSeed.Hand(1800, chat: chat);
        var newbie = await TopSeed.Hand(1000, rated: false, games: 2, chat: chat);
        var outsider = await TopSeed.Hand(1500);
        await TopSeed.Game(a, b, 3, 1, 12, DateTime.UtcNow.AddDays(-2));
        await TopSeed.Game(b, a, 3, 0, 7, DateTime.UtcNow.AddDays(-1));
        await TopSeed.Game(a, newbie, 3, 0, 5, DateTime.UtcNow.AddHours(-5));
        await TopSeed.Game(a, outsider, 3, 2, 9, DateTime.UtcNow.AddDays(-3));
        await TopSeed.Game(idle, a, 3, 0, 20, DateTime.UtcNow.AddDays(-20));

        // The playerId parameter asks for b's position, which is 2.
        var week = (await api.Client(a.PlayerId).GetFromJsonAsync<JsonObject>($"/Top/active/Week?chatId={chat.Id}&playerId={b.PlayerId}"))!;
        Assert.Equal(new[] { (1, a.PlayerId, 12 - 7 + 5 + 9), (2, b.PlayerId, -12 + 7), (3, newbie.PlayerId, -5) },
            week["top"]!.AsArray().Select(t => ((int)t!["position"]!, (int)t["hand"]!["playerId"]!, (int)t["ratingDelta"]!)));
        Assert.Equal(new[] { 2 }, week["playerPositions"]!.AsArray().Select(p => (int)p!));

        var month = (await api.Client(a.PlayerId).GetFromJsonAsync<JsonObject>($"/Top/active/Month?chatId={chat.Id}"))!;
        // Over a month, idle's +20 from beating a is the largest sum, while a falls to 19 - 20 =
        // -1.
        Assert.Equal(20, (int)month["top"]![0]!["ratingDelta"]!);

        // With None no deltas are summed: the chat's members come by rating, 1800, 1600, 1400,
        // 1000, including the idle and unrated hands, and ratingDelta is null.
        var table = (await api.Client(a.PlayerId).GetFromJsonAsync<JsonObject>($"/Top/active/None?chatId={chat.Id}"))!;
        Assert.Equal(new[] { idle.PlayerId, a.PlayerId, b.PlayerId, newbie.PlayerId }, table["top"]!.AsArray().Select(t => (int)t!["hand"]!["playerId"]!));
        Assert.All(table["top"]!.AsArray(), t => Assert.Null(t!["ratingDelta"]));
    }

    [Fact]
    public async Task PlayerSearchFindsTheNameInTheOtherLayoutNearestFirst()
    {
        var spot = TopSeed.Spot();
        // The random digits keep the surname unique to this test. typed swaps its first five
        // letters for the keys of the other layout, so the search must map the layouts back.
        var surname = "Жуков" + Random.Shared.Next(100000, 999999); // typed as ";erjd…" on a Latin keyboard
        var typed = ";erjd" + surname[5..];
        var far = await TopSeed.Hand(1500, (spot.Lon + 0.5, spot.Lat), name: surname + " Far");
        // near's name holds the surname in upper case, and the search must still find it.
        var near = await TopSeed.Hand(1200, (spot.Lon + 0.1, spot.Lat), name: "Ivan " + surname.ToUpperInvariant());
        var empty = await TopSeed.Hand(1000, spot, games: 0, name: surname + " Empty");
        var me = await TopSeed.Hand(1000, name: surname + " Me");

        var found = (await api.Client(me.PlayerId).GetFromJsonAsync<JsonObject>(
            $"/Search/player?Pattern={Uri.EscapeDataString(typed)}&GeoPoint.Longitude={spot.Lon}&GeoPoint.Latitude={spot.Lat}"))!;
        // Only near (0.1 degrees east) and far (0.5) come back, nearest first. empty has no games,
        // and me is not listed although his name matches.
        Assert.Equal(new[] { near.PlayerId, far.PlayerId }, found["players"]!.AsArray().Select(p => (int)p!["player"]!["id"]!));
        // 0.1 degrees of longitude spans about 11 km at the equator and about 5.5 km at latitude
        // 60, the edge of Spot's range, hence these bounds in metres.
        Assert.InRange((int)found["players"]![0]!["distance"]!, 5000, 15000);

        // The point is now the caller's place; players without games come when asked for.
        var withEmpty = (await api.Client(me.PlayerId).GetFromJsonAsync<JsonObject>($"/Search/player?Pattern={surname}&IncludeEmptyPlayers=true"))!;
        // empty lies on spot itself, distance 0, so it comes first once empty players are
        // included.
        Assert.Equal(new[] { empty.PlayerId, near.PlayerId, far.PlayerId }, withEmpty["players"]!.AsArray().Select(p => (int)p!["player"]!["id"]!));
    }

    [Fact]
    public async Task ChatSearchListsChatsWithPlayersNearestFirst()
    {
        var spot = TopSeed.Spot();
        // farChat holds me and a, and nearChat holds b. Both games are in farChat: me with a, and
        // a with b. That gives farChat 2 players, 2 games and 1 game of the caller. b's 0.05
        // degrees put nearChat ahead of farChat, whose nearest member is a at 0.3.
        var (nearChat, farChat) = (await GameSeed.Chat(), await GameSeed.Chat());
        var me = await TopSeed.Hand(1000, chat: farChat);
        var a = await TopSeed.Hand(1000, (spot.Lon + 0.3, spot.Lat), chat: farChat);
        var b = await TopSeed.Hand(1000, (spot.Lon + 0.05, spot.Lat), chat: nearChat);
        await TopSeed.Game(me, a, 3, 1, 5, DateTime.UtcNow, farChat);
        await TopSeed.Game(a, b, 3, 1, 5, DateTime.UtcNow, farChat);

        var page = (await api.Client(me.PlayerId).GetFromJsonAsync<JsonObject>(
            $"/Search/TelegramChat?GeoPoint.Longitude={spot.Lon}&GeoPoint.Latitude={spot.Lat}&PageSize=2"))!;
        var chats = page["chats"]!.AsArray();
        Assert.Equal(new[] { nearChat.Id, farChat.Id }, chats.Select(c => (int)c!["id"]!));
        Assert.Equal((2, 2, 1), ((int)chats[1]!["players"]!, (int)chats[1]!["games"]!, (int)chats[1]!["playerGames"]!));

        // A client for an id that no seeded player has is refused with 403.
        var unknown = await api.Client(int.MaxValue).GetAsync("/Search/TelegramChat");
        Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
    }

    [Fact]
    public async Task SitemapListsOpenTournamentsAndVenuesAndIsCachedForHalfAnHour()
    {
        // The tournaments and venue are written directly to the database. A second ApiFixture then
        // serves the sitemap, and the using declaration disposes it at the end of the test.
        var organizer = (await GameSeed.Hands(1000, false))[0].PlayerId;
        // Only the Ready tournament must be listed; the draft keeps its default status.
        var open = new DataProviders.Models.TournamentModel { Name = "Open", OrganizerId = organizer, Status = Types.TournamentStatus.Ready };
        var draft = new DataProviders.Models.TournamentModel { Name = "Draft", OrganizerId = organizer };
        var venue = new DataProviders.Models.VenueModel { Name = "Hall" };
        await using (var db = ApiFixture.Db())
        {
            db.AddRange(open, draft, venue);
            await db.SaveChangesAsync();
        }
        using var fresh = new ApiFixture();

        var response = await fresh.Client().GetAsync("/sitemap");
        var body = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        // 1800 seconds is the half hour of the test name, and Public lets shared caches keep the
        // response.
        Assert.Equal((TimeSpan.FromSeconds(1800), true), (response.Headers.CacheControl!.MaxAge, response.Headers.CacheControl.Public));
        var tournaments = body["tournaments"]!.AsArray().Select(t => (int)t!["id"]!).ToList();
        Assert.Contains(open.Id, tournaments);
        Assert.DoesNotContain(draft.Id, tournaments);
        Assert.Contains(venue.Id, body["venues"]!.AsArray().Select(v => (int)v!["id"]!));
    }
}
