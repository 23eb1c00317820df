namespace ALDENO.Configuration;

/// <summary>
/// Application-wide settings, bound from the "ALDENO" configuration section.
/// </summary>
public class AldenoConfiguration
{
    /// <summary>Qualification points a hand needs before its rating counts.</summary>
    public static int EloQualificationPoints { get; set; } = 15;

    /// <summary>Default page size of the lists.</summary>
    public static int PageSize { get; set; } = 20;

    /// <summary>Language of the texts where a chat or request gives none.</summary>
    public static string LanguageCode { get; set; } = "en";

    /// <summary>Rating difference that makes a win ten times more likely (Elo scale).</summary>
    public double WinsDivider { get; set; } = 400;

    /// <summary>Tournaments may start without the participants' confirmation.</summary>
    public bool AllowStartWithoutConfirmation { get; set; }

    /// <summary>Telegram user id of the super administrator.</summary>
    public long? SuperAdmin { get; set; }

    /// <summary>Shared secret that peer instances send to /internal/live-refresh.</summary>
    public string? InternalBroadcastKey { get; set; }

    /// <summary>Distinct reporters with open reports from whom on a geo chat message is hidden from other readers.</summary>
    public int ReportsAutoHideReporters { get; set; } = 3;

    /// <summary>Base addresses of the peer instances that live pushes are fanned out to (loopback only).</summary>
    public string[] PeerInstances { get; set; } = [];

    /// <summary>Distances shown to players are rounded down to this many metres.</summary>
    public int GeoSearchPrecisionInMeters { get; set; } = 500;

    /// <summary>The public web site, for links to its pages.</summary>
    public string SiteUrl { get; set; } = "https://aldeno.local";

    /// <summary>The web page of the e-mail preferences for a mail's token, in the language (the default one when null).</summary>
    public string EmailSettingsUrl(string token, Types.NotificationTopic? topic, string? language) =>
        $"{SiteUrl.TrimEnd('/')}/{language ?? LanguageCode}/settings/email?token={Uri.EscapeDataString(token ?? "")}"
        + (topic is { } t ? $"&topic={t}" : "");
}
