/*
 * Exercises private messaging as two seeded players under the bearer test collection. A sender
 * posts, and the recipient reads badges, the conversations list and one conversation page, while a
 * stub server's log of outgoing Telegram calls shows whether a copy was sent. Each test draws a
 * random Telegram id, so filtering the stub log by chat id finds only its own calls. The badge
 * test also seeds games through GameSeed and a venue claim through VenueFixture, then compares a
 * plain player's badges with those returned under the Admin role.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ALDENO.Tests.Messages;

[Collection("bearer")]
public class PrivateMessagesTests(BearerApi api)
{
    /// <summary>
    /// Reads every call the stub recorded for the telegram host and keeps those whose body chat_id
    /// equals the given id; without this filter other tests' calls would break the Single and Empty
    /// checks.
    /// </summary>
    private static async Task<JsonObject[]> TelegramCalls(long chatId) =>
        (await new HttpClient().GetFromJsonAsync<JsonArray>($"{ApiFixture.StubUrl}/sent?host=telegram"))!
        .Select(c => c!.AsObject()).Where(c => (long?)c["body"]!["chat_id"] == chatId).ToArray();

    [Fact]
    public async Task MessageIsSentListedReadAndCopiedToTelegram()
    {
        // A random positive 64-bit chat id is very unlikely to match another test's, so the Single
        // check below sees only this copy.
        var telegramId = Random.Shared.NextInt64(1, long.MaxValue);
        var sender = await MessageSeed.Player();
        var recipient = await MessageSeed.Player(telegramId: telegramId, copyPm: true);
        // The content has spaces around it; the assertions below expect "Game at 7?" in both the
        // Telegram text and the stored message, so the stored text is trimmed.
        var response = await api.Client(sender.Id).PostAsJsonAsync($"/Messages/private/{recipient.Id}", new { content = " Game at 7? " });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var copy = Assert.Single(await TelegramCalls(telegramId));
        // The copy is a sendMessage whose text is the sender's name, a colon and the trimmed
        // content, for example "M1a2b3c: Game at 7?".
        Assert.Equal(("sendMessage", $"{sender.Name}: Game at 7?"), ((string)copy["method"]!, (string)copy["body"]!["text"]!));

        var reader = api.Client(recipient.Id);
        // One unread message gives a messages badge of 1 before the recipient opens anything.
        Assert.Equal(1, (int)(await reader.GetFromJsonAsync<JsonObject>("/me/badges"))!["messages"]!);
        var conversation = Assert.Single((await reader.GetFromJsonAsync<JsonArray>("/Messages/private/conversations"))!);
        Assert.Equal((sender.Id, "Game at 7?", false), ((int)conversation!["sender"]!["id"]!,
            (string)conversation["latestMessage"]!["content"]!, (bool)conversation["latestMessage"]!["isRead"]!));

        // The conversations list above is read first, so isRead is still false there; opening the
        // page marks the message read, and the badge read after it drops to 0.
        var page = (await reader.GetFromJsonAsync<JsonObject>($"/Messages/private/{sender.Id}"))!;
        var message = Assert.Single(page["messages"]!.AsArray())!;
        Assert.Equal((sender.Id, true, true), ((int)page["participant"]!["id"]!, (bool)message["isRead"]!, (bool)message["isLastMessage"]!));
        Assert.Equal(0, (int)(await reader.GetFromJsonAsync<JsonObject>("/me/badges"))!["messages"]!);
        // The sender's side lists the conversation under the recipient.
        Assert.Equal(recipient.Id, (int)(await api.Client(sender.Id).GetFromJsonAsync<JsonArray>("/Messages/private/conversations"))![0]!["sender"]!["id"]!);
    }

    [Fact]
    public async Task NoCopyWithoutTheFlagAndBadInputIsRefused()
    {
        var telegramId = Random.Shared.NextInt64(1, long.MaxValue);
        var sender = await MessageSeed.Player();
        // A Telegram id is set but copyPm stays false, so no call for this chat id should reach
        // the stub.
        var recipient = await MessageSeed.Player(telegramId: telegramId);
        var client = api.Client(sender.Id);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/Messages/private/{recipient.Id}", new { content = "hi" })).StatusCode);
        Assert.Empty(await TelegramCalls(telegramId));

        // 2147483000 is used in these tests as a player id that does not exist, giving 404 for
        // both posting and reading.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/Messages/private/2147483000", new { content = "hi" })).StatusCode);
        // Whitespace-only content and 4001 characters are both refused with 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsJsonAsync($"/Messages/private/{recipient.Id}", new { content = "  " })).StatusCode);
        var tooLong = await client.PostAsJsonAsync($"/Messages/private/{recipient.Id}", new { content = new string('a', 4001) });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, tooLong.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Messages/private/2147483000")).StatusCode);
        // Only the first "hi" was stored; none of the refused posts added a message.
        var page = (await client.GetFromJsonAsync<JsonObject>($"/Messages/private/{recipient.Id}"))!;
        Assert.Single(page["messages"]!.AsArray());
    }

    [Fact]
    public async Task BadgesCountGamesToConfirmGeoChatNewsAndStaffCountsForStaffOnly()
    {
        // Of the three games seeded between the same two hands, exactly one counts as new for
        // h[1]: the one discarded by h[0] and the one submitted eight days ago are left out, and
        // h[0] itself sees 0.
        var h = await Games.GameSeed.Hands(1000, false, false);
        await Games.GameSeed.Game(h[0], h[1]);
        await Games.GameSeed.Game(h[0], h[1], discardedBy: h[0].PlayerId);
        await Games.GameSeed.Game(h[0], h[1], submitted: DateTime.UtcNow.AddDays(-8));
        var badges = (await api.Client(h[1].PlayerId).GetFromJsonAsync<JsonObject>("/me/badges"))!;
        Assert.Equal((1, 0, false), ((int)badges["newGames"]!, (int)badges["messages"]!, (bool)badges["messagesNew"]!));
        // A player without a staff role gets no admin field at all.
        Assert.Null(badges["admin"]);
        Assert.Equal(0, (int)(await api.Client(h[0].PlayerId).GetFromJsonAsync<JsonObject>("/me/badges"))!["newGames"]!);

        var spot = MessageSeed.Spot();
        var reader = await MessageSeed.Player(spot);
        // The geo message is placed at the reader's own point, which is what turns messagesNew on
        // for the reader.
        await MessageSeed.GeoMessage(h[0].PlayerId, spot);
        // A claim waiting in the venue-claim queue counts on the staff's clubs badge.
        var venue = await Venues.VenueFixture.CreateAsync(api.Client(h[0].PlayerId), Venues.VenueFixture.Unique("Badge hall"), 24.1, 56.9);
        await api.Client(h[1].PlayerId).PostAsJsonAsync($"/venues/{venue}/claim", new { role = "Owner", contact = "@me" });
        // Requested with the Admin role, the reader gets the staff fields; clubs is above zero
        // because of the pending claim posted just before.
        var staff = (await api.Client(reader.Id, "Admin").GetFromJsonAsync<JsonObject>("/me/badges"))!;
        Assert.True((bool)staff["messagesNew"]!);
        Assert.Equal(0, (int?)staff["admin"]);
        Assert.NotNull(staff["reports"]);
        Assert.True((int)staff["clubs"]! > 0);
    }
}
