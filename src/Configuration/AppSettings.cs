namespace ALDENO.API.Configuration;

public class AppSettings
{
    /// <summary>
    /// Null means no CORS origins are configured.
    /// </summary>
    public string[]? Cors { get; set; }
    public string BotName { get; set; } = string.Empty;
    public string MobileAppScheme { get; set; } = string.Empty;
}
