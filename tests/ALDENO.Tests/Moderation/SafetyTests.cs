/*
 * Tests player-side safety: blocking, reporting, and the hiding of a geo message once enough
 * players report it. Report builds /Reports bodies and is also used by ModerationTests; Feed
 * returns the ids of the geo chat messages a client can see. Each test places its players and
 * messages at a fresh random Spot so feeds hold only its own messages. The report test first
 * switches Telegram notify on for a moderator, then checks the stub's sent log and the moderation
 * queue.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ALDENO.Tests.Messages;
using ALDENO.Types;

namespace ALDENO.Tests.Moderation;

[Collection("api")]
public class SafetyTests(ApiFixture api)
{
    /// <summary>
    /// context is "GeoChat" with a message id or "Profile" with null; alsoBlock asks the report to
    /// block the target too.
    /// </summary>
    internal static object Report(int target, string context, int? messageId, string reason = "Spam", string? comment = null, bool alsoBlock = false) =>
        new { targetPlayerId = target, context, messageId, reason, comment, alsoBlock };

    private static async Task<int[]> Feed(HttpClient client) =>
        (await client.GetFromJsonAsync<JsonObject>("/Chat/geo"))!["messages"]!.AsArray().Select(m => (int)m!["id"]!).ToArray();

    [Fact]
    public async Task BlockListsUnblocksAndHidesTheGeoMessagesBothWays()
    {
        var spot = MessageSeed.Spot();
        var me = await MessageSeed.Player(spot);
        var other = await MessageSeed.Player(spot);
        var theirs = await MessageSeed.GeoMessage(other.Id, spot);
        var mine = await MessageSeed.GeoMessage(me.Id, spot);
        var client = api.Client(me.Id);
        // Blocking twice gives 204 both times, and the list below still holds a single entry.
        for (var i = 0; i < 2; i++)
        {
            Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"/Blocks/{other.Id}", null)).StatusCode);
        }
        Assert.Equal(other.Id, (int)Assert.Single((await client.GetFromJsonAsync<JsonArray>("/Blocks"))!)!["player"]!["id"]!);
        // A block hides messages both ways: theirs from me and mine from them.
        Assert.DoesNotContain(theirs.Id, await Feed(client));
        Assert.DoesNotContain(mine.Id, await Feed(api.Client(other.Id)));

        // Blocking oneself gives 422 and an unknown player 404.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsync($"/Blocks/{me.Id}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/Blocks/2147483000", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/Blocks/{other.Id}")).StatusCode);
        // After unblocking, the list is the empty array "[]" and their message shows again.
        Assert.Equal("[]", await client.GetStringAsync("/Blocks"));
        Assert.Contains(theirs.Id, await Feed(client));
    }

    [Fact]
    public async Task ReportKeepsTheMessageBlocksAndTellsTheModeratorsWhoAskedForIt()
    {
        var spot = MessageSeed.Spot();
        var telegramId = Random.Shared.NextInt64(1, long.MaxValue);
        var moderator = await MessageSeed.Player(telegramId: telegramId, role: Role.SupportAdmin);
        // The moderator opts in to Telegram notifications; the report below should then reach the
        // moderator's chat id through the stub.
        await api.Client(moderator.Id, "SupportAdmin").PutAsJsonAsync("/Moderation/settings", new { telegramNotify = true });
        var reporter = await MessageSeed.Player(spot);
        var target = await MessageSeed.Player(spot);
        // An earlier message from the target; the queue shows it as an attached message next to
        // the reported one.
        await MessageSeed.GeoMessage(target.Id, spot, "first");
        var message = await MessageSeed.GeoMessage(target.Id, spot, "spam spam");

        var outcome = (await (await api.Client(reporter.Id).PostAsJsonAsync("/Reports", Report(target.Id, "GeoChat", message.Id, alsoBlock: true)))
            .Content.ReadFromJsonAsync<JsonObject>())!;
        // alsoBlock made the report block the target as well, and the target now heads the
        // reporter's block list.
        Assert.True((bool)outcome["blocked"]!);
        Assert.Equal(target.Id, (int)(await api.Client(reporter.Id).GetFromJsonAsync<JsonArray>("/Blocks"))![0]!["player"]!["id"]!);

        var sent = (await new HttpClient().GetFromJsonAsync<JsonArray>($"{ApiFixture.StubUrl}/sent?host=telegram"))!;
        // The notification text includes the reported message's content.
        Assert.Contains("spam spam", (string)sent.Single(c => (long?)c!["body"]!["chat_id"] == telegramId)!["body"]!["text"]!);

        var item = (await api.Client(moderator.Id, "SupportAdmin").GetFromJsonAsync<JsonArray>("/Moderation/reports"))!
            .Single(i => (int)i!["player"]!["id"]! == target.Id)!;
        var report = item["reports"]![0]!;
        // The report keeps a snapshot of the reported content and attaches the target's earlier
        // message "first".
        Assert.Equal(((int)outcome["id"]!, "spam spam", "first"), ((int)report["id"]!, (string)report["messageSnapshot"]!["content"]!,
            (string)report["attachedMessages"]![0]!["content"]!));
        // The reported message has one open report, and the target has two geo messages counted.
        Assert.Equal((1, 2), ((int)item["chatMessages"]![0]!["openReports"]!, (int)item["geoMessagesCount"]!));
    }

    [Fact]
    public async Task ReportErrors()
    {
        var reporter = await MessageSeed.Player();
        var target = await MessageSeed.Player();
        var someoneElses = await MessageSeed.GeoMessage(reporter.Id, MessageSeed.Spot());
        var client = api.Client(reporter.Id);
        async Task<HttpStatusCode> Post(object body) => (await client.PostAsJsonAsync("/Reports", body)).StatusCode;

        // Reporting oneself gives 422, an unknown player 404, reason Other with a blank comment
        // 422, and a message not written by the target 404; Other with a comment is accepted.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Post(Report(reporter.Id, "Profile", null)));
        Assert.Equal(HttpStatusCode.NotFound, await Post(Report(2147483000, "Profile", null)));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Post(Report(target.Id, "Profile", null, "Other", "  ")));
        Assert.Equal(HttpStatusCode.NotFound, await Post(Report(target.Id, "GeoChat", someoneElses.Id)));
        Assert.Equal(HttpStatusCode.OK, await Post(Report(target.Id, "Profile", null, "Other", "rude name")));
    }

    [Fact]
    public async Task MessageHidesFromOthersAtThreeReportersButNotFromModerators()
    {
        var spot = MessageSeed.Spot();
        var target = await MessageSeed.Player(spot);
        var message = await MessageSeed.GeoMessage(target.Id, spot);
        var reader = await MessageSeed.Player(spot);
        var moderator = await MessageSeed.Player(spot, role: Role.Admin);
        // Each round adds a new reporter who posts twice; i < 2 expects the message visible after
        // the first and second reporters and hidden after the third.
        for (var i = 0; i < 3; i++)
        {
            var reporter = await MessageSeed.Player(spot);
            await api.Client(reporter.Id).PostAsJsonAsync("/Reports", Report(target.Id, "GeoChat", message.Id));
            // The same reporter twice still counts once.
            await api.Client(reporter.Id).PostAsJsonAsync("/Reports", Report(target.Id, "GeoChat", message.Id));
            Assert.Equal(i < 2, (await Feed(api.Client(reader.Id))).Contains(message.Id));
        }
        // Once hidden, the message still shows to a moderator and to its author.
        Assert.Contains(message.Id, await Feed(api.Client(moderator.Id, "Admin")));
        Assert.Contains(message.Id, await Feed(api.Client(target.Id)));
    }
}
