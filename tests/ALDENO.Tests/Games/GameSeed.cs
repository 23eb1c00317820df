/*
 * Inserts players with hands, Telegram chats and games straight into the test database, each call
 * through its own short-lived context that saves before returning, so the returned entities
 * already carry their generated ids. Game takes hands from Hands and an optional chat from Chat,
 * so those are seeded first. Random names and Telegram ids keep rows of different tests apart in
 * the shared database.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tests.Games;

/// <summary>Players, hands, chats and games put straight into the test database.</summary>
internal static class GameSeed
{
    /// <summary>A player per Telegram flag (true: with a fresh Telegram id), each with a rated Left hand of the rating.</summary>
    public static async Task<HandModel[]> Hands(int rating, params bool[] telegram)
    {
        await using var db = ApiFixture.Db();
        // A true flag draws a Telegram id from 1 up, so it is never zero. Games = 20 with IsRated
        // set gives a known baseline: one confirmed game makes it 21.
        var hands = telegram.Select(t => new HandModel
        {
            HandType = HandType.Left, Rating = rating, IsRated = true, Games = 20,
            Player = new PlayerModel { Name = "P" + Guid.NewGuid().ToString("N")[..6], TelegramUserId = t ? Random.Shared.NextInt64(1, long.MaxValue) : null },
        }).ToArray();
        db.Hands.AddRange(hands);
        await db.SaveChangesAsync();
        return hands;
    }

    public static async Task<ChatModel> Chat()
    {
        await using var db = ApiFixture.Db();
        // The Telegram chat id is negative; topic 7 is the thread id GamesTests expects on
        // messages sent to the chat.
        var chat = new ChatModel { Name = "Club", LanguageCode = "en", TelegramChatId = -Random.Shared.NextInt64(1, long.MaxValue), DefaultTopicId = 7 };
        db.Chats.Add(chat);
        await db.SaveChangesAsync();
        return chat;
    }

    public static async Task<GameModel> Game(HandModel hand1, HandModel hand2, decimal score1 = 3, decimal score2 = 1,
        ChatModel? chat = null, bool confirmed2 = false, DateTime? submitted = null, int? discardedBy = null)
    {
        await using var db = ApiFixture.Db();
        // Side 1 starts confirmed, so a seeded game waits only for side 2; with a chat it also
        // gets message id 5, the id the edit assertions look for.
        var game = new GameModel
        {
            PlayerHand1Id = hand1.Id, PlayerHand2Id = hand2.Id, Score1 = score1, Score2 = score2, IsConfirmed1 = true,
            IsConfirmed2 = confirmed2, SubmitDate = submitted ?? DateTime.UtcNow, ChatId = chat?.Id, TelegramMessageId = chat is null ? null : 5,
            DiscardedById = discardedBy,
        };
        db.Add(game);
        await db.SaveChangesAsync();
        return game;
    }
}
