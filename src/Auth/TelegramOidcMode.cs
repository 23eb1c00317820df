namespace ALDENO.API.Auth;

/// <summary>Distinguishes a login flow from an account-link flow.</summary>
public enum TelegramOidcMode
{
    /// <summary>
    /// Login signs the player in; Link attaches the Telegram account to a player who is already
    /// known.
    /// </summary>
    Login,
    Link
}
