/*
 * Checks the geo chat over HTTP through the shared api fixture: sending with its rules and error
 * codes, the feed around a point with paging, the radius setting, read state, hiding of reported
 * messages and the activity count. Players and messages come from MessageSeed, and each test sets
 * its own spot so its messages stay apart from those of other tests. Offsets are given in degrees
 * of longitude east of that spot.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ALDENO.Types;

namespace ALDENO.Tests.Messages;

[Collection("api")]
public class GeoChatTests(ApiFixture api)
{
    /// <summary>
    /// east is in degrees of longitude.
    /// </summary>
    private static object At((double Lon, double Lat) p, double east = 0) => new { longitude = p.Lon + east, latitude = p.Lat };

    /// <summary>
    /// The body is parsed for success and error alike, as error replies carry an errorCode.
    /// </summary>
    private static async Task<(HttpStatusCode, JsonObject?)> Send(HttpClient client, string content, object? geoPoint)
    {
        var response = await client.PostAsJsonAsync("/Chat/geo", new { content, geoPoint });
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonObject>());
    }

    private static int[] Ids(JsonObject feed) => feed["messages"]!.AsArray().Select(m => (int)m!["id"]!).ToArray();

    [Fact]
    public async Task WrittenMessageShowsInTheFeedAroundAndNotFarAway()
    {
        var spot = MessageSeed.Spot();
        var author = await MessageSeed.Player(spot);
        var near = await MessageSeed.Player();
        var far = await MessageSeed.Player();
        // Text in the form @[id:name] mentions that player.
        var (_, sent) = await Send(api.Client(author.Id), $"Table free @[{near.Id}:x]", At(spot));
        Assert.Equal((true, near.Id), ((bool)sent!["isOwn"]!, (int)sent["mentions"]![0]!["playerId"]!));

        // The position sent along is read around, and kept on the player for the next feed.
        var feed = (await api.Client(near.Id).GetFromJsonAsync<JsonObject>($"/Chat/geo?geoPoint.longitude={spot.Lon + 0.01}&geoPoint.latitude={spot.Lat}"))!;
        var message = Assert.Single(feed["messages"]!.AsArray())!;
        Assert.Equal(((int)sent["id"]!, true, false, true), ((int)message["id"]!, (bool)message["isMention"]!, (bool)message["isOwn"]!, (bool)feed["hasLocation"]!));
        // 0.01 degree of longitude is about 1.1 km at the equator and less further from it, hence
        // the range.
        Assert.InRange((double)message["distanceKm"]!, 0.3, 1.5);
        // A feed with no point still finds the message, read around the position kept from the
        // last call.
        Assert.Single((await api.Client(near.Id).GetFromJsonAsync<JsonObject>("/Chat/geo"))!["messages"]!.AsArray());

        var farFeed = (await api.Client(far.Id).GetFromJsonAsync<JsonObject>($"/Chat/geo?geoPoint.longitude={spot.Lon + 2}&geoPoint.latitude={spot.Lat}"))!;
        Assert.Empty(farFeed["messages"]!.AsArray());
        // Two degrees east lies outside the 50 km radius.
        Assert.Equal(50, (int)farFeed["radiusKm"]!);
    }

    [Fact]
    public async Task FeedPagesBelowAnIdNewestFirst()
    {
        var spot = MessageSeed.Spot();
        var author = await MessageSeed.Player(spot);
        var ids = new List<int>();
        for (var i = 0; i < 3; i++)
        {
            ids.Add((await MessageSeed.GeoMessage(author.Id, spot, $"m{i}")).Id);
        }
        var reader = api.Client((await MessageSeed.Player(spot)).Id);
        var first = (await reader.GetFromJsonAsync<JsonObject>("/Chat/geo?take=2"))!;
        // Newest first: take=2 gives the last two and reports more.
        Assert.Equal([ids[2], ids[1]], Ids(first));
        Assert.True((bool)first["hasMore"]!);
        // before is exclusive: below ids[1] only ids[0] is left.
        var next = (await reader.GetFromJsonAsync<JsonObject>($"/Chat/geo?take=2&before={ids[1]}"))!;
        Assert.Equal([ids[0]], Ids(next));
        Assert.False((bool)next["hasMore"]!);
    }

    [Fact]
    public async Task WritingRulesGiveTheirErrors()
    {
        var spot = MessageSeed.Spot();
        var player = await MessageSeed.Player(spot);
        var client = api.Client(player.Id);
        // Four mentions or 1001 characters are refused with 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Send(client, "@[1:a] @[2:b] @[3:c] @[4:d]", At(spot))).Item1);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await Send(client, new string('a', 1001), At(spot))).Item1);
        var (status, error) = await Send(client, "hi", null);
        Assert.Equal((HttpStatusCode.Forbidden, "GeoChatNoPosition"), (status, (string)error!["errorCode"]!));
        Assert.Equal("GeoChatLinkNeedsActivity", (string)(await Send(client, "see www.example.com", At(spot))).Item2!["errorCode"]!);

        // A link is fine once the player has a confirmed game.
        var h = await Games.GameSeed.Hands(1000, false);
        await using (var db = ApiFixture.Db())
        {
            db.Hands.Add(new() { PlayerId = player.Id, HandType = HandType.Left, Rating = 1000 });
            await db.SaveChangesAsync();
            var hand = db.Hands.Single(x => x.PlayerId == player.Id);
            // ConfirmDate is set, so this counts as a confirmed game for the player.
            db.Add(new DataProviders.Models.GameModel { PlayerHand1Id = hand.Id, PlayerHand2Id = h[0].Id, Score1 = 3, Score2 = 1, SubmitDate = DateTime.UtcNow, ConfirmDate = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        Assert.Equal(HttpStatusCode.OK, (await Send(client, "see www.example.com", At(spot))).Item1);
        (status, error) = await Send(client, "again", At(spot));
        Assert.Equal((HttpStatusCode.TooManyRequests, "GeoChatRateLimited"), (status, (string)error!["errorCode"]!));

        var other = await MessageSeed.Player(spot);
        await MessageSeed.GeoMessage(other.Id, spot, "Who plays?", DateTime.UtcNow.AddMinutes(-1));
        // other sent "Who plays?" a minute ago, so "who plays?" counts as a duplicate despite the
        // capital letter.
        Assert.Equal("GeoChatDuplicate", (string)(await Send(api.Client(other.Id), "who plays?", At(spot))).Item2!["errorCode"]!);

        var closed = api.Client((await MessageSeed.Player(spot)).Id);
        // A radius of 0 is accepted, and then sending is refused as closed.
        Assert.Equal(HttpStatusCode.OK, (await closed.PutAsJsonAsync("/Chat/geo/settings", new { radiusKm = 0 })).StatusCode);
        Assert.Equal("GeoChatClosed", (string)(await Send(closed, "hi", At(spot))).Item2!["errorCode"]!);
    }

    [Fact]
    public async Task RadiusTakesTheAllowedValuesAndAllOnlyForModerators()
    {
        var client = api.Client((await MessageSeed.Player()).Id);
        // 7 is not an accepted radius and gives 422; 20038 is refused to a plain player with 403.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PutAsJsonAsync("/Chat/geo/settings", new { radiusKm = 7 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PutAsJsonAsync("/Chat/geo/settings", new { radiusKm = 20038 })).StatusCode);
        var set = await client.PutAsJsonAsync("/Chat/geo/settings", new { radiusKm = 500 });
        Assert.Equal(500, (int)(await set.Content.ReadFromJsonAsync<JsonObject>())!["radiusKm"]!);
        Assert.Equal(500, (int)(await client.GetFromJsonAsync<JsonObject>("/Chat/geo/settings"))!["radiusKm"]!);

        var moderator = api.Client((await MessageSeed.Player(role: Role.SupportAdmin)).Id);
        // The same 20038 is accepted for a SupportAdmin.
        Assert.Equal(HttpStatusCode.OK, (await moderator.PutAsJsonAsync("/Chat/geo/settings", new { radiusKm = 20038 })).StatusCode);
    }

    [Fact]
    public async Task ReadingMarksNewsAndMentionsAndTellsTheAuthorItWasSeen()
    {
        var spot = MessageSeed.Spot();
        var author = await MessageSeed.Player(spot);
        var reader = await MessageSeed.Player(spot);
        var plain = await MessageSeed.GeoMessage(author.Id, spot);
        var mention = await MessageSeed.GeoMessage(author.Id, spot, $"@[{reader.Id}:r] come");
        var client = api.Client(reader.Id);
        Assert.True((bool)(await client.GetFromJsonAsync<JsonObject>("/Chat/geo/settings"))!["hasNewMessages"]!);

        // Reading up to plain leaves the mention unread, so news and an unread mention remain.
        var status = (await (await client.PostAsync($"/Chat/geo/read?upToId={plain.Id}", null)).Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal((plain.Id, true, true), ((int)status["lastReadMessageId"]!, (bool)status["hasNewMessages"]!, (bool)status["hasUnreadMention"]!));
        var own = (await api.Client(author.Id).GetFromJsonAsync<JsonObject>("/Chat/geo"))!["messages"]!.AsArray();
        // Newest first: the mention, not yet read, then plain, which the reader has read.
        Assert.Equal([false, true], own.Select(m => (bool)m!["seenByAny"]!).ToArray());

        status = (await (await client.PostAsync("/Chat/geo/read", null)).Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal((false, false), ((bool)status["hasNewMessages"]!, (bool)status["hasUnreadMention"]!));
        // Only asserted as at least the mention's id.
        Assert.True((int)status["lastReadMessageId"]! >= mention.Id);
    }

    [Fact]
    public async Task ReportedMessageIsHiddenFromReadersButNotFromItsAuthorOrModerators()
    {
        var spot = MessageSeed.Spot();
        var author = await MessageSeed.Player(spot);
        var hidden = await MessageSeed.GeoMessage(author.Id, spot, "spam", openReporters: 3);
        var shown = await MessageSeed.GeoMessage(author.Id, spot, "fine", openReporters: 2);
        Assert.Equal([shown.Id], Ids((await api.Client((await MessageSeed.Player(spot)).Id).GetFromJsonAsync<JsonObject>("/Chat/geo"))!));
        // Three open reporters hide a message from a plain reader, two do not; an Admin still sees
        // both, newest first.
        Assert.Equal([shown.Id, hidden.Id], Ids((await api.Client((await MessageSeed.Player(spot, role: Role.Admin)).Id).GetFromJsonAsync<JsonObject>("/Chat/geo"))!));
        var own = (await api.Client(author.Id).GetFromJsonAsync<JsonObject>("/Chat/geo"))!["messages"]!.AsArray();
        // The author sees both, with only the reported one marked auto-hidden.
        Assert.Equal([false, true], own.Select(m => (bool)m!["moderation"]!["autoHidden"]!).ToArray());
    }

    [Fact]
    public async Task ActivityCountsTheLastDayAroundAPointForAnyone()
    {
        var spot = MessageSeed.Spot();
        var a = await MessageSeed.Player();
        var b = await MessageSeed.Player();
        await MessageSeed.GeoMessage(a.Id, spot);
        await MessageSeed.GeoMessage(a.Id, spot, "twice");
        var latest = await MessageSeed.GeoMessage(b.Id, (spot.Lon + 0.1, spot.Lat));
        await MessageSeed.GeoMessage(b.Id, spot, "old", DateTime.UtcNow.AddDays(-2));
        await MessageSeed.GeoMessage(b.Id, (spot.Lon + 3, spot.Lat), "far");
        var activity = (await api.Client().GetFromJsonAsync<JsonObject>($"/Chat/geo/activity?geoPoint.longitude={spot.Lon}&geoPoint.latitude={spot.Lat}"))!;
        // Counted: a's two messages and b's latest one, 0.1 degree east; b's message from two days
        // ago and the one 3 degrees east are left out, so two authors.
        Assert.Equal((3, 2, 50), ((int)activity["messagesToday"]!, (int)activity["authorsToday"]!, (int)activity["radiusKm"]!));
        // latest is the newest message in range, and the timestamp is compared within 1 ms.
        Assert.Equal(latest.SentAt, (DateTime)activity["lastMessageAt"]!, TimeSpan.FromMilliseconds(1));
    }
}
