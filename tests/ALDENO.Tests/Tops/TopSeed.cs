using ALDENO.DataProviders.Models;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.Tests.Tops;

/// <summary>Players with a place and a Left hand, chats and confirmed games, put straight into the test database.</summary>
internal static class TopSeed
{
    /// <summary>A spot of its own for each test.</summary>
    public static (double Lon, double Lat) Spot() => (Random.Shared.Next(-170, 170) + Random.Shared.NextDouble(), Random.Shared.Next(-60, 60) + Random.Shared.NextDouble());

    public static async Task<HandModel> Hand(int rating, (double Lon, double Lat)? at = null, bool rated = true, int games = 20,
        string? name = null, string? country = null, ChatModel? chat = null)
    {
        await using var db = ApiFixture.Db();
        var hand = new HandModel
        {
            HandType = HandType.Left, Rating = rating, IsRated = rated, Games = games,
            Player = new PlayerModel
            {
                Name = name ?? "T" + Guid.NewGuid().ToString("N")[..8], LiveCountryCode = country,
                Location = at is { } p ? Geocoding.CreatePoint(p.Lon, p.Lat) : null,
            },
        };
        db.Hands.Add(hand);
        await db.SaveChangesAsync();
        if (chat is not null)
        {
            db.PlayersChats.Add(new PlayerChatModel { PlayerId = hand.PlayerId, ChatId = chat.Id });
            await db.SaveChangesAsync();
        }
        return hand;
    }

    /// <summary>A confirmed game that moved the first hand by delta and the second by -delta.</summary>
    public static async Task Game(HandModel hand1, HandModel hand2, decimal score1, decimal score2, int delta, DateTime at, ChatModel? chat = null,
        int start1 = 1000, int start2 = 1000)
    {
        await using var db = ApiFixture.Db();
        db.Add(new GameModel
        {
            PlayerHand1Id = hand1.Id, PlayerHand2Id = hand2.Id, Score1 = score1, Score2 = score2, SubmitDate = at, ConfirmDate = at,
            IsConfirmed1 = true, IsConfirmed2 = true, StartRatingPlayer1 = start1, StartRatingPlayer2 = start2, RatingDelta1 = delta,
            RatingDelta2 = -delta, IsValuable = true, ChatId = chat?.Id,
        });
        await db.SaveChangesAsync();
    }
}
