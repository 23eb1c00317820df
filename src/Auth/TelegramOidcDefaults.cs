namespace ALDENO.API.Auth;

/// <summary>
/// Names and keys that the Telegram scheme registration and the callback handling must share.
/// </summary>
public static class TelegramOidcDefaults
{
    public const string AuthenticationScheme = "Telegram";

    // External scheme the callback result is signed into.
    public const string SignInScheme = "TelegramExternal";

    public const string Authority = "https://oauth.telegram.org";
    public const string CallbackPath = "/signin-telegram";

    /// <summary>Extra scope requested for bot access.</summary>
    public const string BotAccessScope = "telegram:bot_access";

    // AuthenticationProperties keys round-tripped across the whole OIDC flow.
    public const string ClientRedirectItem = "aldeno.redirect_uri";
    /// <summary>
    /// These item keys must match on both the challenge and the callback, or the flow id and
    /// redirect are lost.
    /// </summary>
    public const string FlowIdItem = "aldeno.flow_id";
}
