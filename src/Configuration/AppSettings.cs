namespace ALDENO.API.Configuration;

public class AppSettings
{
    /// <summary>
    /// Null means no CORS origins are configured.
    /// </summary>
    public string[]? Cors { get; set; }
    public string BotName { get; set; } = string.Empty;
    public string MobileAppScheme { get; set; } = string.Empty;

    /// <summary>The address of the web app.</summary>
    public string WebUrl { get; set; } = string.Empty;

    /// <summary>The web page that confirms an e-mail address with the token of the mail.</summary>
    public string ConfirmEmailChangeUrl(string token) => $"{WebUrl.TrimEnd('/')}/confirm-email?token={Uri.EscapeDataString(token)}";
}
