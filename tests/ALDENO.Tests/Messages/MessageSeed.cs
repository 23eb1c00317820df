using ALDENO.DataProviders.Models;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.Tests.Messages;

/// <summary>Players and geo chat messages put straight into the test database, around points of their own.</summary>
internal static class MessageSeed
{
    /// <summary>A point of its own for a test, far from the others' (within a few km, other tests write nothing).</summary>
    public static (double Lon, double Lat) Spot() => (Random.Shared.NextDouble() * 340 - 170, Random.Shared.NextDouble() * 120 - 60);

    public static async Task<PlayerModel> Player((double Lon, double Lat)? at = null, long? telegramId = null, bool copyPm = false, Role? role = null)
    {
        await using var db = ApiFixture.Db();
        var player = new PlayerModel
        {
            Name = "M" + Guid.NewGuid().ToString("N")[..6], TelegramUserId = telegramId, IsPMAllowed = telegramId != null,
            ShouldCopyPmToTelegram = copyPm, Location = at is { } p ? Geocoding.CreatePoint(p.Lon, p.Lat) : null,
        };
        if (role is { } r)
        {
            player.Roles.Add(new PlayerRoleModel { Role = r });
        }
        db.Players.Add(player);
        await db.SaveChangesAsync();
        return player;
    }

    public static async Task<GeoChatMessageModel> GeoMessage(int senderId, (double Lon, double Lat) at, string content = "hello",
        DateTime? sentAt = null, int openReporters = 0)
    {
        await using var db = ApiFixture.Db();
        var message = new GeoChatMessageModel
        {
            SenderId = senderId, Content = content, SentAt = sentAt ?? DateTime.UtcNow, Position = Geocoding.CreatePoint(at.Lon, at.Lat),
            OpenReporters = openReporters, OpenReports = openReporters,
        };
        db.Add(message);
        await db.SaveChangesAsync();
        return message;
    }
}
