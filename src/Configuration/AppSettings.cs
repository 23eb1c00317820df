namespace ALDENO.API.Configuration;

public class AppSettings
{
    /// <summary>
    /// Null means no CORS origins are configured.
    /// </summary>
    public string[]? Cors { get; set; }
    public string BotName { get; set; } = string.Empty;
    public string MobileAppScheme { get; set; } = string.Empty;

    /// <summary>Where a sign-in through an outside provider ends when the client named no allowed target: the mobile app.</summary>
    public string DefaultAuthRedirectUri => $"{MobileAppScheme}://auth";

    /// <summary>A local path of this host, or a URL with the mobile app's scheme; nothing else may receive tokens.</summary>
    public bool IsAllowedAuthRedirectUri(string uri) =>
        (uri.StartsWith('/') && !uri.StartsWith("//") && !uri.StartsWith("/\\"))
        || (Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && string.Equals(parsed.Scheme, MobileAppScheme, StringComparison.OrdinalIgnoreCase));

    /// <summary>The address of the web app.</summary>
    public string WebUrl { get; set; } = string.Empty;

    /// <summary>The web page that confirms an e-mail address with the token of the mail.</summary>
    public string ConfirmEmailChangeUrl(string token) => $"{WebUrl.TrimEnd('/')}/confirm-email?token={Uri.EscapeDataString(token)}";
}
