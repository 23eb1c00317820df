using System;
using System.Linq;
using System.Security.Claims;

namespace ALDENO.API.Auth;

/// <summary>
/// The Telegram user behind a signed-in principal, read from its claims.
/// </summary>
public record TelegramIdentity(long TelegramUserId, string Name, string Username, string PictureUrl, string PhoneNumber, bool BotAccessGranted)
{
    /// <summary>Present with the value "true" when the user allowed the bot to write to them.</summary>
    public const string BotAccessClaim = "aldeno_telegram_bot_access";

    /// <summary>
    /// Null when the principal carries no positive numeric <c>id</c> claim.
    /// </summary>
    public static TelegramIdentity FromClaims(ClaimsPrincipal user)
    {
        // Missing, non-numeric, zero or negative ids all give null.
        if (!long.TryParse(user.FindFirst("id")?.Value, out var telegramUserId) || telegramUserId <= 0)
        {
            return null;
        }

        // A leading "@" is removed, so "@alice" and "alice" give the same username.
        var username = NullIfEmpty(user.FindFirst("preferred_username")?.Value)?.TrimStart('@');
        return new TelegramIdentity(
            telegramUserId,
            Name: NullIfEmpty(user.FindFirst("name")?.Value) ?? username ?? telegramUserId.ToString(),
            Username: username,
            PictureUrl: NullIfEmpty(user.FindFirst("picture")?.Value),
            PhoneNumber: NormalizePhoneNumber(user.FindFirst("phone_number")?.Value),
            BotAccessGranted: user.HasClaim(BotAccessClaim, "true"));
    }

    /// <summary>
    /// Keeps only the digits and prefixes '+'; null unless 7 to 15 digits remain.
    /// </summary>
    internal static string NormalizePhoneNumber(string phoneNumber) =>
        string.IsNullOrWhiteSpace(phoneNumber) ? null
        : new string(phoneNumber.Where(char.IsAsciiDigit).ToArray()) is { Length: >= 7 and <= 15 } digits ? "+" + digits
        : null;

    /// <summary>
    /// Besides turning blank into null, trims surrounding whitespace from kept values.
    /// </summary>
    private static string NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
