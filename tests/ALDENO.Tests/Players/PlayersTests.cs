/*
 * Drives the /Players endpoints through HTTP clients from ApiFixture, signed in as a given player
 * id and optionally with the Admin role. It checks status codes, the errorCode of error bodies
 * and, where the stored change matters, rows re-read through a fresh database context. Each test
 * seeds its own players, hands, chats and tokens with PlayerSeed or direct inserts, and uses ids
 * such as 987654321 as ones no player has. The cases cover the public card, own profile, chat
 * list, Telegram merge, profile edits, push tokens and rating history.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.API.Auth;
using ALDENO.API.Models.Requests;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tests.Players;

[Collection("api")]
public class PlayersTests(ApiFixture api)
{
    /// <summary>
    /// Pairs the status with the parsed body. An empty body is parsed as the JSON literal null, so
    /// the node comes back null instead of JsonNode.Parse throwing on empty text.
    /// </summary>
    private static async Task<(HttpStatusCode, JsonNode?)> Read(HttpResponseMessage response) =>
        (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync() is { Length: > 0 } s ? s : "null"));

    [Fact]
    public async Task PublicCardShowsLeftAndRightHandsOnly()
    {
        // The Unknown hand is seeded so the card can be checked to leave it out; each listed hand
        // carries the player's CustomName as its name.
        var player = await PlayerSeed.AddAsync(p => p.CustomName = "Card Name",
            (HandType.Left, 1111, 3), (HandType.Right, 999, 1), (HandType.Unknown, 1000, 0));

        var (status, card) = await Read(await api.Client().GetAsync($"/Players/{player.Id}"));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Card Name", (string)card!["name"]!);
        var hands = card["hands"]!.AsArray().Select(h => ((string)h!["handType"]!, (int)h["rating"]!, (string)h["name"]!));
        // Sorted by hand type name, so Left comes before Right whatever order the card lists them
        // in.
        Assert.Equal([("Left", 1111, "Card Name"), ("Right", 999, "Card Name")], hands.OrderBy(h => h.Item1));

        var (missing, error) = await Read(await api.Client().GetAsync("/Players/987654321"));
        Assert.Equal((HttpStatusCode.NotFound, "PlayerNotFound"), (missing, (string)error!["errorCode"]!));
    }

    [Fact]
    public async Task OwnProfileIsForTheOwnerOrAnAdmin()
    {
        var player = await PlayerSeed.AddAsync(p => p.Email = $"{Guid.NewGuid():N}@x.test", (HandType.Left, 1000, 0));
        var chat = await PlayerSeed.AddChatAsync(player);

        var (own, profile) = await Read(await api.Client(player.Id).GetAsync("/Players/profile"));
        Assert.Equal(HttpStatusCode.OK, own);
        Assert.Equal((player.Email, chat.Name), ((string)profile!["email"]!, (string)profile["chats"]![0]!["name"]!));

        // An id 100000 past the owner's is another caller, so reading the owner's profile is
        // refused; the same caller with the Admin role is let through.
        var (other, error) = await Read(await api.Client(player.Id + 100000).GetAsync($"/Players/profile?playerId={player.Id}"));
        Assert.Equal((HttpStatusCode.Forbidden, "NotEnoughRights"), (other, (string)error!["errorCode"]!));
        var (admin, _) = await Read(await api.Client(player.Id + 100000, "Admin").GetAsync($"/Players/profile?playerId={player.Id}"));
        Assert.Equal(HttpStatusCode.OK, admin);

        // A signed-in id with no player row is answered as a bad token, 401 InvalidUserToken,
        // rather than 404.
        var (gone, goneError) = await Read(await api.Client(987654321).GetAsync("/Players/profile"));
        Assert.Equal((HttpStatusCode.Unauthorized, "InvalidUserToken"), (gone, (string)goneError!["errorCode"]!));
    }

    [Fact]
    public async Task ChatsOfAPlayer()
    {
        var player = await PlayerSeed.AddAsync();
        var chats = new[] { await PlayerSeed.AddChatAsync(player), await PlayerSeed.AddChatAsync(player) };

        var (status, list) = await Read(await api.Client().GetAsync($"/Players/chats/{player.Id}"));
        Assert.Equal(HttpStatusCode.OK, status);
        // Names are compared after sorting, so the order of the returned list is not part of the
        // check.
        Assert.Equal(chats.Select(c => c.Name).Order(), list!.AsArray().Select(c => (string)c!["name"]!).Order());
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client().GetAsync("/Players/chats/987654321")).StatusCode);
    }

    [Fact]
    public async Task MergeMovesTheTelegramPlayerIntoTheSignedInOne()
    {
        var telegramId = Random.Shared.NextInt64(1, long.MaxValue);
        // Source has the Telegram identity, Left at 1234 over 8 games and Right untouched at 1000.
        // Destination has Left untouched at 1000 and Right at 1010 over 2 games. The shared chat
        // holds both players, the other chat only the source.
        var source = await PlayerSeed.AddAsync(p => (p.TelegramUserId, p.TelegramUsername) = (telegramId, "tg_user"),
            (HandType.Left, 1234, 8), (HandType.Right, 1000, 0));
        var destination = await PlayerSeed.AddAsync(null, (HandType.Left, 1000, 0), (HandType.Right, 1010, 2));
        var shared = await PlayerSeed.AddChatAsync(source, destination);
        var own = await PlayerSeed.AddChatAsync(source);
        var token = Guid.NewGuid();
        await using (var db = ApiFixture.Db())
        {
            // The login token points at the source; the merge redeems it for the signed-in
            // destination.
            db.TelegramLoginTokens.Add(new TelegramLoginTokenModel { Token = token, PlayerId = source.Id, CreatedAt = DateTime.UtcNow });
            // One live refresh token on the destination, so the end can count the destination's
            // refresh tokens after the merge.
            db.RefreshTokens.Add(new RefreshTokenModel { PlayerId = destination.Id, Token = Guid.NewGuid().ToString(), Created = DateTime.UtcNow,
                Expires = DateTime.UtcNow.AddDays(1) });
            await db.SaveChangesAsync();
        }
        var client = api.Client(destination.Id);

        // An unknown token is refused with 403 InvalidToken before the real token is tried.
        var (invalid, error) = await Read(await client.PutAsync($"/Players/merge?token={Guid.NewGuid()}", null));
        Assert.Equal((HttpStatusCode.Forbidden, "InvalidToken"), (invalid, (string)error!["errorCode"]!));

        // The answer is a fresh sign-in: a non-empty jwtToken and a profile that now carries the
        // source's Telegram id.
        var (status, auth) = await Read(await client.PutAsync($"/Players/merge?token={token}", null));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(string.IsNullOrEmpty((string?)auth!["jwtToken"]));
        Assert.Equal(telegramId, (long)auth["profile"]!["telegramUserId"]!);

        await using var check = ApiFixture.Db();
        Assert.False(await check.Players.AnyAsync(p => p.Id == source.Id));
        // The source's Left hand with its games replaced the destination's empty one; its empty Right hand gave way.
        var ratings = await check.Hands.Where(h => h.PlayerId == destination.Id).OrderBy(h => h.HandType).Select(h => h.Rating).ToListAsync();
        Assert.Equal([1234, 1010], ratings);
        // The shared chat appears once, not twice, next to the source's own chat.
        Assert.Equal(new[] { shared.Id, own.Id }.Order(),
            await check.PlayersChats.Where(c => c.PlayerId == destination.Id).Select(c => c.ChatId).OrderBy(c => c).ToListAsync());
        var tokens = await check.RefreshTokens.Where(t => t.PlayerId == destination.Id).ToListAsync();
        // Two tokens remain on the destination and exactly one is revoked; false sorts before
        // true, so the expected order is revoked, then live.
        Assert.Equal([false, true], tokens.Select(t => t.Revoked == null).Order());
    }

    [Fact]
    public async Task MergeTakesTheUnconfirmedGamesOfADroppedHandAlong()
    {
        // The opponent's only hand, used as the other side of both games.
        var opponent = (await PlayerSeed.AddAsync(null, (HandType.Left, 1000, 0))).Hands.Single();
        // Source has 2 games on Left and none on Right; destination has none on Left and 3 on
        // Right. For each hand type, the merge keeps the hand that has games.
        var source = await PlayerSeed.AddAsync(p => p.TelegramUserId = Random.Shared.NextInt64(1, long.MaxValue), (HandType.Left, 1100, 2), (HandType.Right, 1000, 0));
        var destination = await PlayerSeed.AddAsync(null, (HandType.Left, 1000, 0), (HandType.Right, 1000, 3));
        // Looks hands up in the seeded in-memory models, whose Ids were filled in when PlayerSeed
        // saved them.
        HandModel Hand(PlayerModel player, HandType type) => player.Hands.Single(h => h.HandType == type);
        // The merge drops the destination's empty Left hand and the source's empty Right hand.
        var games = new[] { await Games.GameSeed.Game(Hand(destination, HandType.Left), opponent), await Games.GameSeed.Game(Hand(source, HandType.Right), opponent) };
        var token = Guid.NewGuid();
        await using (var db = ApiFixture.Db())
        {
            db.TelegramLoginTokens.Add(new TelegramLoginTokenModel { Token = token, PlayerId = source.Id, CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        Assert.Equal(HttpStatusCode.OK, (await api.Client(destination.Id).PutAsync($"/Players/merge?token={token}", null)).StatusCode);
        await using var check = ApiFixture.Db();
        // Each game is expected on the kept hand of its own type. The game of the destination's
        // dropped Left moves to the source's Left, and the game of the source's dropped Right
        // moves to the destination's Right.
        var player1HandIds = await check.Set<GameModel>().Where(g => g.Id == games[0].Id || g.Id == games[1].Id).OrderBy(g => g.Id).Select(g => g.PlayerHand1Id).ToListAsync();
        Assert.Equal([Hand(source, HandType.Left).Id, Hand(destination, HandType.Right).Id], player1HandIds);
    }

    [Fact]
    public async Task MergeOfTwoPlayersWithGamesOnOneHandIsRefused()
    {
        // Both players have games on their Left hand, so neither hand can give way to the other.
        var source = await PlayerSeed.AddAsync(p => p.TelegramUserId = Random.Shared.NextInt64(1, long.MaxValue), (HandType.Left, 1100, 2));
        var destination = await PlayerSeed.AddAsync(null, (HandType.Left, 1200, 3));
        var token = Guid.NewGuid();
        await using (var db = ApiFixture.Db())
        {
            db.TelegramLoginTokens.Add(new TelegramLoginTokenModel { Token = token, PlayerId = source.Id, CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        var (status, error) = await Read(await api.Client(destination.Id).PutAsync($"/Players/merge?token={token}", null));
        // Such a merge is refused with 501 MethodNotImplemented, and the source's hands are still
        // stored afterwards.
        Assert.Equal((HttpStatusCode.NotImplemented, "MethodNotImplemented"), (status, (string)error!["errorCode"]!));
        await using var check = ApiFixture.Db();
        Assert.True(await check.Hands.AnyAsync(h => h.PlayerId == source.Id));
    }

    [Fact]
    public async Task ProfileEditChangesNameEmailPasswordAndCopyFlag()
    {
        var player = await PlayerSeed.AddAsync();
        var email = $"{Guid.NewGuid():N}@x.test";
        // The v2 request sets all four fields at once; the password change is proven by signing in
        // with it, not through the response.
        var request = new ChangeProfileRequest { Name = "New Name", Email = email, Password = "new-secret-1", ShouldCopyPmToTelegram = true };

        var (status, profile) = await Read(await api.Client(player.Id).PatchAsJsonAsync($"/Players/profile/v2/{player.Id}", request));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(("New Name", email, true), ((string)profile!["name"]!, (string)profile["email"]!, (bool)profile["shouldCopyPmToTelegram"]!));
        // A scope is needed to resolve IAccountService. Signing in with the new email and password
        // must return the same player, and a null result fails the id comparison.
        using (var scope = api.Services.CreateScope())
        {
            var signIn = await scope.ServiceProvider.GetRequiredService<IAccountService>()
                .AuthenticateAsync(new AuthenticateRequest { Email = email, Password = "new-secret-1" });
            Assert.Equal(player.Id, signIn?.PlayerId);
        }

        // The v1 endpoint answers with a bool instead of the profile, and its Name lands in
        // CustomName.
        var v1 = await api.Client(player.Id).PatchAsJsonAsync($"/Players/profile/{player.Id}", new ChangeProfileRequest { Name = "V1" });
        Assert.True(await v1.Content.ReadFromJsonAsync<bool>());
        await using (var db = ApiFixture.Db())
        {
            Assert.Equal("V1", (await db.Players.SingleAsync(p => p.Id == player.Id)).CustomName);
        }
    }

    [Fact]
    public async Task ProfileEditOfAnotherPlayerIsRefused()
    {
        var player = await PlayerSeed.AddAsync();
        var request = new ChangeProfileRequest { Name = "Intruder" };
        var stranger = api.Client(player.Id + 100000);

        var (v2, error) = await Read(await stranger.PatchAsJsonAsync($"/Players/profile/v2/{player.Id}", request));
        Assert.Equal((HttpStatusCode.Forbidden, "NotEnoughRights"), (v2, (string)error!["errorCode"]!));
        // The v1 endpoint also refuses the stranger with 403; only the v2 error body is read.
        Assert.Equal(HttpStatusCode.Forbidden, (await stranger.PatchAsJsonAsync($"/Players/profile/{player.Id}", request)).StatusCode);
        // An Admin editing an id no player has gets 404.
        var (missing, _) = await Read(await api.Client(1, "Admin").PatchAsJsonAsync("/Players/profile/v2/987654321", request));
        Assert.Equal(HttpStatusCode.NotFound, missing);
    }

    [Fact]
    public async Task PushTokensAreAddedOnceAndRemoved()
    {
        var player = await PlayerSeed.AddAsync();
        var client = api.Client(player.Id);
        var token = "device-" + Guid.NewGuid();

        // Posting the same token twice succeeds both times but stores a single row.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/Players/fcm_token/{player.Id}", token)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync($"/Players/fcm_token/{player.Id}", token)).StatusCode);
        await using (var db = ApiFixture.Db())
        {
            Assert.Equal([token], await db.Set<FcmTokenModel>().Where(t => t.PlayerId == player.Id).Select(t => t.Token).ToListAsync());
        }

        // HttpClient.DeleteAsync takes no body, so the DELETE that carries the token as JSON is
        // built by hand.
        var remove = new HttpRequestMessage(HttpMethod.Delete, $"/Players/fcm_token/{player.Id}") { Content = JsonContent.Create(token) };
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(remove)).StatusCode);
        await using (var db = ApiFixture.Db())
        {
            Assert.False(await db.Set<FcmTokenModel>().AnyAsync(t => t.PlayerId == player.Id));
        }

        // Adding a token for someone else is 403; an Admin adding one for an unknown player gets
        // 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(player.Id + 100000).PostAsJsonAsync($"/Players/fcm_token/{player.Id}", token)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client(1, "Admin").PostAsJsonAsync("/Players/fcm_token/987654321", token)).StatusCode);
    }

    [Fact]
    public async Task RatingHistoryOfOneHandAndSummed()
    {
        var player = await PlayerSeed.AddAsync(null, (HandType.Left, 1150, 4), (HandType.Right, 980, 2));
        var opponent = await PlayerSeed.AddAsync(null, (HandType.Left, 1000, 1));
        var game = await Games.GameSeed.Game(player.Hands[0], opponent.Hands[0], confirmed2: true);
        await using (var db = ApiFixture.Db())
        {
            // Attach tracks the seeded game as unchanged, so only the three properties set next
            // are written: the game is confirmed now, and Left started it at 1100 and gained 20.
            db.Attach(game);
            (game.ConfirmDate, game.StartRatingPlayer1, game.RatingDelta1) = (DateTime.UtcNow, 1100, 20);
            await db.SaveChangesAsync();
        }
        var client = api.Client(player.Id);

        var left = await client.PostAsync($"/Players/ratingHistory/{player.Id}/Left", null);
        var leftRatings = (await left.Content.ReadFromJsonAsync<JsonObject>())!["ratingHistory"]!.AsArray().Select(p => (int)p!["rating"]!);
        // The Left series begins at 1000, reads 1100 + 20 = 1120 after the game and ends at the
        // hand's current 1150.
        Assert.Equal([1000, 1120, 1150], leftRatings);

        var summed = await client.PostAsync($"/Players/ratingHistory/{player.Id}/0", null);
        var sums = (await summed.Content.ReadFromJsonAsync<JsonObject>())!["ratingHistory"]!.AsArray().Select(p => (int)p!["rating"]!);
        // Path segment 0 sums both hands: 1000 + 1000 = 2000 at the start, 1120 + 1000 = 2120
        // after the game, and 1150 + 980 = 2130 at the end.
        Assert.Equal([2000, 2120, 2130], sums);
    }
}
