/*
 * Sets up test data for the tournament tests in two ways. Players, chats and participation tokens
 * are written straight to the database through a fresh context from ApiFixture.Db(). Tournaments
 * are created, filled and optionally started through the HTTP API as the organizer. Players
 * returns the new player ids, which the other helpers and the tests then use as organizers,
 * members and participants.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.Tests.Tournaments;

/// <summary>Players, chats and tokens put straight into the test database; tournaments made through the API.</summary>
internal static class TournamentSeed
{
    /// <summary>Players with a rated Left hand of the given ratings.</summary>
    public static async Task<int[]> Players(params int[] ratings)
    {
        await using var db = ApiFixture.Db();
        // Each rating becomes one rated Left hand owned by a new player. The player is named "T"
        // plus eight hex characters of a GUID, so repeated runs never collide on names.
        var hands = ratings.Select(r => new HandModel
        {
            HandType = HandType.Left, Rating = r, IsRated = true, Games = 10,
            Player = new PlayerModel { Name = "T" + Guid.NewGuid().ToString("N")[..8] },
        }).ToList();
        db.Hands.AddRange(hands);
        await db.SaveChangesAsync();
        // PlayerId is read only after SaveChangesAsync has assigned keys. The ids come back in the
        // same order as the ratings, so ratings (1000, 1500) give p[0] at 1000 and p[1] at 1500.
        return hands.Select(h => h.PlayerId).ToArray();
    }

    public static async Task<ChatModel> Chat(long telegramChatId, params int[] members)
    {
        await using var db = ApiFixture.Db();
        var chat = new ChatModel { Name = "Club", ChatLink = "https://t.me/club", LanguageCode = "en", TelegramChatId = telegramChatId };
        db.Chats.Add(chat);
        // The chat is saved first so that chat.Id exists before the membership rows point at it.
        await db.SaveChangesAsync();
        db.PlayersChats.AddRange(members.Select(m => new PlayerChatModel { PlayerId = m, ChatId = chat.Id }));
        await db.SaveChangesAsync();
        return chat;
    }

    public static async Task Token(string token, int tournamentId, int participantId, int playerId, DateTime expires)
    {
        await using var db = ApiFixture.Db();
        // Only the hash of the token is stored, while tests send the plain token, so the server
        // must hash what it receives to find the row.
        db.Add(new TournamentParticipationTokenModel
        {
            TokenHash = TournamentParticipationTokenService.Hash(token), TournamentId = tournamentId, ParticipantId = participantId,
            PlayerId = playerId, ExpiresAt = expires,
        });
        await db.SaveChangesAsync();
    }

    /// <summary>A tournament of the organizer with these players added and confirmed; started when a type is given.</summary>
    public static async Task<JsonObject> Tournament(ApiFixture api, int organizer, int[] players, string? startAs = null, object? extra = null)
    {
        var client = api.Client(organizer);
        // The optional extra object is turned into a mutable JSON body; with no extra it is just
        // {}.
        var body = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(extra ?? new { }))!.AsObject();
        // ??= fills name and startDate only when extra did not supply them. The default start
        // date, ten days ahead, keeps the tournament valid for publishing and starting.
        body["name"] ??= "Cup " + Guid.NewGuid().ToString("N")[..6];
        body["startDate"] ??= DateTime.UtcNow.AddDays(10).ToString("O");
        var created = (await (await client.PostAsJsonAsync("/tournaments", body)).Content.ReadFromJsonAsync<JsonObject>())!;
        int id = (int)created["id"]!;
        foreach (var p in players)
        {
            // Each player is entered with the Left hand and confirmed at once, so the tournament
            // can be started.
            var added = await (await client.PostAsync($"/tournaments/{id}/participants?playerId={p}&handType=Left", null)).Content.ReadFromJsonAsync<JsonObject>();
            await client.PostAsync($"/tournaments/{id}/participants/{added!["id"]}/confirm", null);
        }
        // Without startAs the creation response is returned. Otherwise the start response is
        // returned, which reflects the tournament started with two tables.
        if (startAs is null) return created;
        var started = await client.PostAsJsonAsync($"/tournaments/{id}/start", new { tournamentType = startAs, tablesCount = 2 });
        return (await started.Content.ReadFromJsonAsync<JsonObject>())!;
    }
}
