using ALDENO.DataProviders.Models;

namespace ALDENO.Extensions;

public static class PlayerModelExtensions
{
    /// <summary>The name a player chose, else the name taken from Telegram or the sign-in provider.</summary>
    public static string? GetDisplayName(this PlayerModel player) =>
        !string.IsNullOrWhiteSpace(player.CustomName) ? player.CustomName : player.Name;

    public static bool IsTelegramUser(this PlayerModel player) => player.TelegramUserId.HasValue;

    /// <summary>The display name, else the Telegram login, else "#" and the id.</summary>
    public static string GetDisplayNameOrLogin(this PlayerModel player) =>
        player.GetDisplayName() ?? player.TelegramUsername ?? $"#{player.Id}";
}

public static class HandModelExtensions
{
    /// <summary>
    /// A hand that has not yet gathered the qualification points a rated hand needs. A rated hand keeps 0 points, so
    /// this is false for it.
    /// </summary>
    public static bool IsNotQualified(this HandModel hand) =>
        !hand.IsRated && hand.QualificationPoints < ALDENO.Configuration.AldenoConfiguration.EloQualificationPoints;
}
