/*
 * Drives the games endpoints end to end through the shared api fixture: batch creation, the daily
 * limit, paging, the unconfirmed list, confirmation, refusals and discards. Each test seeds its
 * own rows through GameSeed and calls the API as a chosen player, sometimes with a role. It then
 * checks the JSON reply, the database and, for chat games, the Telegram requests recorded by the
 * stub server. Because seeded games have side 1 confirmed, confirming is always done as the side 2
 * player.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Repositories;

namespace ALDENO.Tests.Games;

[Collection("api")]
public class GamesTests(ApiFixture api)
{
    /// <summary>
    /// The stub records outgoing requests from all tests, so only the calls whose body chat_id
    /// matches this test's random chat id are kept.
    /// </summary>
    private static async Task<JsonObject[]> TelegramCalls(long chatId) =>
        (await new HttpClient().GetFromJsonAsync<JsonArray>($"{ApiFixture.StubUrl}/sent?host=telegram"))!
        .Select(c => c!.AsObject()).Where(c => (long?)c["body"]!["chat_id"] == chatId).ToArray();

    /// <summary>
    /// Builds one entry of the create request; tempGameId is the key the reply uses to report each
    /// entry's result.
    /// </summary>
    private static object NewGame(HandModel h1, HandModel h2, int s1, int s2, int? chatId = null, Guid? temp = null) => new
    {
        tempGameId = temp ?? Guid.NewGuid(), player1Id = h1.PlayerId, player1HandType = "Left", player2Id = h2.PlayerId,
        player2HandType = "Left", score1 = s1, score2 = s2, chatId,
    };

    [Fact]
    public async Task BatchRegistersChatGamesInOneMessageAndRejectsTheRest()
    {
        var chat = await GameSeed.Chat();
        // Three hands with Telegram ids and a fourth without, all rated 1000.
        var h = await GameSeed.Hands(1000, true, true, true, false);
        // One id per entry, so each result can be found again: two chat games, three that must
        // fail and one with the non-Telegram hand.
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), unknown = Guid.NewGuid(), self = Guid.NewGuid(), zero = Guid.NewGuid(), plain = Guid.NewGuid();
        var response = await api.Client(h[0].PlayerId).PostAsJsonAsync("/Games/create", new[]
        {
            NewGame(h[0], h[1], 3, 1, chat.Id, a), NewGame(h[2], h[0], 2, 3, chat.Id, b),
            new { tempGameId = unknown, player1Id = h[0].PlayerId, player1HandType = "Left", player2Id = int.MaxValue, player2HandType = "Left", score1 = 3, score2 = 0, chatId = (int?)null },
            NewGame(h[0], h[0], 3, 0, null, self), NewGame(h[0], h[1], 0, 0, null, zero), NewGame(h[0], h[3], 3, 2, chat.Id, plain),
        });
        // Results are read by tempGameId rather than by position in the reply.
        var results = (await response.Content.ReadFromJsonAsync<JsonArray>())!.ToDictionary(r => (Guid)r!["tempGameId"]!, r => r!);

        // int.MaxValue names no player, h[0] against itself is a self game, and 0:0 is a wrong
        // score.
        Assert.Equal(("PlayersNotFound", "SelfGameIsNotAllowed", "WrongScore"),
            ((string)results[unknown]["status"]!, (string)results[self]["status"]!, (string)results[zero]["status"]!));
        Assert.All(new[] { a, b, plain }, t => Assert.Equal("Complete", (string)results[t]["status"]!));
        // Only the caller's side is confirmed, whichever side it plays.
        Assert.Equal((true, false), ((bool)results[a]["game"]!["isConfirmed1"]!, (bool)results[a]["game"]!["isConfirmed2"]!));
        // In game b the caller h[0] is player 2, so side 2 is the confirmed one.
        Assert.Equal((false, true), ((bool)results[b]["game"]!["isConfirmed1"]!, (bool)results[b]["game"]!["isConfirmed2"]!));

        // Both chat games go out in one sendMessage to the chat's default topic 7, each named by
        // its game id.
        var sent = Assert.Single(await TelegramCalls(chat.TelegramChatId));
        var text = (string)sent["body"]!["text"]!;
        Assert.Equal(("sendMessage", 7), ((string)sent["method"]!, (int)sent["body"]!["message_thread_id"]!));
        Assert.Contains($"#{results[a]["game"]!["id"]} {h[0].Player!.Name} 3:1 {h[1].Player!.Name}", text);
        Assert.Contains($"#{results[b]["game"]!["id"]} ", text);

        await using var db = ApiFixture.Db();
        // Three stored games are a, b and plain; the three rejected entries left no row.
        var games = await db.Set<GameModel>().Where(g => g.PlayerHand1.PlayerId == h[0].PlayerId || g.PlayerHand2.PlayerId == h[0].PlayerId).ToListAsync();
        Assert.Equal(3, games.Count);
        // The game with a player outside Telegram goes through no chat.
        Assert.Null(games.Single(g => g.Id == (int)results[plain]["game"]!["id"]!).ChatId);
        var messageIds = games.Where(g => g.ChatId != null).Select(g => g.TelegramMessageId).ToList();
        Assert.Equal(2, messageIds.Count);
        // Both chat games carry the same non-null message id, that of the single message sent.
        Assert.NotNull(Assert.Single(messageIds.Distinct()));
    }

    [Fact]
    public async Task SingleGameOverTheDailyLimitIsRejected()
    {
        var h = await GameSeed.Hands(1000, false, false);
        // Sides alternate, so today's count reaches the limit whichever side h[0] plays.
        for (var i = 0; i < GameRepository.GamesPerDayLimit; i++)
        {
            await GameSeed.Game(i % 2 == 0 ? h[0] : h[1], i % 2 == 0 ? h[1] : h[0]);
        }
        // One more game between the same two players is rejected as a whole.
        var response = await api.Client(h[0].PlayerId).PostAsJsonAsync("/Games/create", new[] { NewGame(h[0], h[1], 3, 0) });
        Assert.Equal("GameLimitExceeded", (string)(await response.Content.ReadFromJsonAsync<JsonArray>())![0]!["status"]!);

        await GameSeed.Game(h[0], h[1], submitted: DateTime.UtcNow.AddDays(-2));
        var other = await GameSeed.Hands(1000, false);
        // h[0] still has the limit of games today, yet a game against a fresh opponent completes,
        // so the count is not kept per player alone.
        response = await api.Client(h[0].PlayerId).PostAsJsonAsync("/Games/create", new[] { NewGame(h[0], other[0], 3, 0) });
        Assert.Equal("Complete", (string)(await response.Content.ReadFromJsonAsync<JsonArray>())![0]!["status"]!);
    }

    [Fact]
    public async Task GamesOfAHandArePagedNewestFirst()
    {
        var h = await GameSeed.Hands(1000, false, false);
        var old = await GameSeed.Game(h[0], h[1], submitted: DateTime.UtcNow.AddDays(-3));
        var mid = await GameSeed.Game(h[1], h[0], submitted: DateTime.UtcNow.AddDays(-2));
        // Submit dates are three, two and one days back; mid has h[0] on side 2, so the list
        // covers both sides.
        var last = await GameSeed.Game(h[0], h[1], submitted: DateTime.UtcNow.AddDays(-1));

        var page1 = await api.Client().GetFromJsonAsync<JsonObject>($"/Games/{h[0].PlayerId}?handType=Left&currentPage=1&pageSize=2");
        var page2 = await api.Client().GetFromJsonAsync<JsonObject>($"/Games/{h[0].PlayerId}?handType=Left&currentPage=2&pageSize=2");
        Assert.Equal(new[] { last.Id, mid.Id }, page1!["games"]!.AsArray().Select(g => (int)g!["id"]!));
        Assert.Equal(new[] { old.Id }, page2!["games"]!.AsArray().Select(g => (int)g!["id"]!));
        // totalPages is 3 games over pages of 2, rounded up to 2.
        Assert.Equal((3, 2), ((int)page1["pageInfo"]!["totalCount"]!, (int)page1["pageInfo"]!["totalPages"]!));
        // The newest game, last, has h[1] on side 2.
        Assert.Equal(h[1].Player!.Name, (string)page1["games"]![0]!["playerHand2"]!["name"]!);

        // Another hand of the player has its own list.
        var right = await api.Client().GetFromJsonAsync<JsonObject>($"/Games/{h[0].PlayerId}?handType=Right");
        // A player without that hand gets an empty list, not a 404.
        Assert.Empty(right!["games"]!.AsArray());

        var unknown = await api.Client().GetAsync($"/Games/{int.MaxValue}?handType=Left");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("PlayerNotFound", (string)(await unknown.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"]!);
    }

    [Fact]
    public async Task UnconfirmedListsOnlyGamesAwaitingThePlayer()
    {
        var h = await GameSeed.Hands(1000, false, false);
        var waiting = await GameSeed.Game(h[0], h[1]);
        await GameSeed.Game(h[0], h[1], confirmed2: true);
        await GameSeed.Game(h[0], h[1], discardedBy: h[0].PlayerId);
        // Submitted an hour past the confirmation period, so it no longer waits.
        await GameSeed.Game(h[0], h[1], submitted: DateTime.UtcNow - GameModel.ConfirmationPeriod - TimeSpan.FromHours(1));

        var forOpponent = await api.Client(h[1].PlayerId).GetFromJsonAsync<JsonArray>($"/Games/unconfirmed?playerId={h[1].PlayerId}");
        var forSubmitter = await api.Client(h[0].PlayerId).GetFromJsonAsync<JsonArray>($"/Games/unconfirmed?playerId={h[0].PlayerId}");
        Assert.Equal(new[] { waiting.Id }, forOpponent!.Select(g => (int)g!["id"]!));
        // The submitter's side is already confirmed, so nothing waits for h[0].
        Assert.Empty(forSubmitter!);
    }

    [Fact]
    public async Task ConfirmingAppliesTheRatingsToBothHandsOnce()
    {
        var chat = await GameSeed.Chat();
        var h = await GameSeed.Hands(1000, true, true);
        var game = await GameSeed.Game(h[0], h[1], 3, 1, chat);

        // Calling as h[0] while naming h[1] as the confirmer is refused with 403.
        var other = await api.Client(h[0].PlayerId).PatchAsync($"/Games/confirm?gameId={game.Id}&playerId={h[1].PlayerId}", null);
        Assert.Equal(HttpStatusCode.Forbidden, other.StatusCode);

        var response = await api.Client(h[1].PlayerId).PatchAsync($"/Games/confirm?gameId={game.Id}&playerId={h[1].PlayerId}", null);
        var confirmed = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        // Equal ratings make each expected score 0.5, so a win gives 32 * 0.5 = +16 and the loss
        // −16.
        Assert.Equal((1000, 16, 1000, -16), ((int)confirmed["startRatingPlayer1"]!, (int)confirmed["ratingDelta1"]!,
            (int)confirmed["startRatingPlayer2"]!, (int)confirmed["ratingDelta2"]!));
        Assert.NotNull(confirmed["confirmDate"]);
        await using (var db = ApiFixture.Db())
        {
            var hands = await db.Hands.Where(x => x.Id == h[0].Id || x.Id == h[1].Id).OrderBy(x => x.Id).ToListAsync();
            Assert.Equal(new[] { (1016, 21), (984, 21) }, hands.Select(x => (x.Rating, x.Games)));
        }
        var edit = Assert.Single(await TelegramCalls(chat.TelegramChatId));
        // The chat message seeded with id 5 is edited in place to show the new ratings.
        Assert.Equal(("editMessageText", 5), ((string)edit["method"]!, (int)edit["body"]!["message_id"]!));
        Assert.Contains("1000 → 1016 (+16)", (string)edit["body"]!["text"]!);

        // A second confirmation is refused, and the rating stays 1016, so it is applied once.
        var again = await api.Client(h[1].PlayerId).PatchAsync($"/Games/confirm?gameId={game.Id}&playerId={h[1].PlayerId}", null);
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal("GameAlreadyConfirmed", (string)(await again.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"]!);
        await using (var db = ApiFixture.Db())
        {
            Assert.Equal(1016, (await db.Hands.SingleAsync(x => x.Id == h[0].Id)).Rating);
        }
    }

    [Theory]
    [InlineData("discarded", HttpStatusCode.Conflict, "GameDiscarded")]
    [InlineData("expired", HttpStatusCode.Conflict, "GameConfirmationExpired")]
    [InlineData("outsider", HttpStatusCode.Conflict, "BadRequest")]
    [InlineData("no chat", HttpStatusCode.NotImplemented, "NotImplemented")]
    [InlineData("no game", HttpStatusCode.NotFound, "GameNotFound")]
    public async Task ConfirmationIsRefused(string reason, HttpStatusCode status, string errorCode)
    {
        var chat = await GameSeed.Chat();
        var h = await GameSeed.Hands(1000, true, true, true);
        // Each case changes one input: no chat, eight days old, discarded by h[0], h[2] as
        // confirmer, or an id no row has.
        var game = await GameSeed.Game(h[0], h[1], chat: reason == "no chat" ? null : chat,
            submitted: reason == "expired" ? DateTime.UtcNow.AddDays(-8) : null, discardedBy: reason == "discarded" ? h[0].PlayerId : null);
        var confirmer = reason == "outsider" ? h[2] : h[1];
        var gameId = reason == "no game" ? int.MaxValue : game.Id;

        var response = await api.Client(confirmer.PlayerId).PatchAsync($"/Games/confirm?gameId={gameId}&playerId={confirmer.PlayerId}", null);
        Assert.Equal(status, response.StatusCode);
        Assert.Equal(errorCode, (string)(await response.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"]!);
        await using var db = ApiFixture.Db();
        // The seeded game is checked by its own id, so the "no game" case too proves that no
        // confirmation was stored.
        Assert.Null((await db.Set<GameModel>().SingleAsync(g => g.Id == game.Id)).ConfirmDate);
    }

    [Fact]
    public async Task DiscardByParticipantOrAdminAndTakesBackTheRatings()
    {
        var chat = await GameSeed.Chat();
        var h = await GameSeed.Hands(1000, true, true, true);
        var game = await GameSeed.Game(h[0], h[1], chat: chat);

        // h[2] plays in neither game and has no role, so it gets 403.
        var outsider = await api.Client(h[2].PlayerId).DeleteAsync($"/Games/discard?gameId={game.Id}");
        Assert.Equal(HttpStatusCode.Forbidden, outsider.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client(h[0].PlayerId).DeleteAsync($"/Games/discard?gameId={int.MaxValue}")).StatusCode);

        // This game was never confirmed, so discarding it changes no rating; the discarder's id is
        // stored.
        var discarded = await api.Client(h[1].PlayerId).DeleteFromJsonAsync<JsonObject>($"/Games/discard?gameId={game.Id}");
        Assert.Equal(h[1].PlayerId, (int)discarded!["discardedById"]!);
        var edit = Assert.Single(await TelegramCalls(chat.TelegramChatId));
        Assert.Equal(("editMessageText", 5), ((string)edit["method"]!, (int)edit["body"]!["message_id"]!));

        // An admin discards someone else's confirmed game, which gives back its rating changes.
        var confirmedGame = await GameSeed.Game(h[0], h[1], chat: chat);
        await api.Client(h[1].PlayerId).PatchAsync($"/Games/confirm?gameId={confirmedGame.Id}&playerId={h[1].PlayerId}", null);
        // Same h[2], now with the Admin role, may discard a game it did not play.
        var byAdmin = await api.Client(h[2].PlayerId, "Admin").DeleteAsync($"/Games/discard?gameId={confirmedGame.Id}");
        Assert.Equal(HttpStatusCode.OK, byAdmin.StatusCode);
        await using var db = ApiFixture.Db();
        var hands = await db.Hands.Where(x => x.Id == h[0].Id || x.Id == h[1].Id).ToListAsync();
        // Confirming moved the hands to 1016/984 with 21 games; the discard takes both back to
        // 1000 and 20.
        Assert.All(hands, x => Assert.Equal((1000, 20), (x.Rating, x.Games)));
    }

    [Fact]
    public async Task DiscardGivesBackTheQualificationPointsOfTheGame()
    {
        var chat = await GameSeed.Chat();
        var h = await GameSeed.Hands(1000, true, true);
        await using var db = ApiFixture.Db();
        // The direct update makes h[0] an unrated hand with no games before both games are seeded.
        await db.Hands.Where(x => x.Id == h[0].Id).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsRated, false).SetProperty(x => x.Games, 0));
        var games = new[] { await GameSeed.Game(h[0], h[1], chat: chat), await GameSeed.Game(h[0], h[1], chat: chat) };
        foreach (var game in games)
        {
            await api.Client(h[1].PlayerId).PatchAsync($"/Games/confirm?gameId={game.Id}&playerId={h[1].PlayerId}", null);
        }

        // Each game against the rated hand gave the unrated one 2 points; the discarded one takes its 2 back.
        Assert.Equal(HttpStatusCode.OK, (await api.Client(h[0].PlayerId).DeleteAsync($"/Games/discard?gameId={games[1].Id}")).StatusCode);
        // Read without tracking, so the row is loaded as the API left it.
        var hand = await db.Hands.AsNoTracking().SingleAsync(x => x.Id == h[0].Id);
        // Two confirmed games gave 4 points and 2 games; one discard leaves 2 points and 1 game.
        Assert.Equal((2, 1), (hand.QualificationPoints, hand.Games));
    }
}
