/*
 * Writes players and chats straight through a fresh ApiFixture.Db() context, so tests start from
 * known rows without going through the API. The returned models carry the database-generated Ids
 * that the tests then use in URLs and queries.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tests.Players;

/// <summary>Players put straight into the test database.</summary>
internal static class PlayerSeed
{
    public static async Task<PlayerModel> AddAsync(Action<PlayerModel>? setup = null, params (HandType Type, int Rating, int Games)[] hands)
    {
        // The "N" format gives 32 hex digits without dashes; the first 8 make a short, per-call
        // name.
        var player = new PlayerModel { Name = "P" + Guid.NewGuid().ToString("N")[..8] };
        foreach (var (type, rating, games) in hands)
        {
            player.Hands.Add(new HandModel { HandType = type, Rating = rating, Games = games });
        }
        // Runs after the name and hands are set, so setup can overwrite either of them.
        setup?.Invoke(player);
        await using var db = ApiFixture.Db();
        db.Players.Add(player);
        await db.SaveChangesAsync();
        return player;
    }

    public static async Task<ChatModel> AddChatAsync(params PlayerModel[] members)
    {
        await using var db = ApiFixture.Db();
        var chat = new ChatModel { Name = "Club " + Guid.NewGuid().ToString("N")[..6], ChatLink = "https://t.me/x", LanguageCode = "en",
            TelegramChatId = -Random.Shared.NextInt64(1, long.MaxValue) };
        db.Chats.Add(chat);
        // Saved once before the link rows so that chat.Id is assigned; with no members, the second
        // save has nothing to write.
        await db.SaveChangesAsync();
        db.PlayersChats.AddRange(members.Select(m => new PlayerChatModel { PlayerId = m.Id, ChatId = chat.Id }));
        await db.SaveChangesAsync();
        return chat;
    }
}
