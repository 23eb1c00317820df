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

    /// <summary>Language of the super administrator's notices.</summary>
    public string SuperAdminLanguageCode { get; set; } = "en";

    /// <summary>Distances shown to players are rounded down to this many metres.</summary>
    public int GeoSearchPrecisionInMeters { get; set; } = 500;

    /// <summary>Minutes to get to a venue: its next free slot is looked for after now plus these.</summary>
    public int VenueTravelBufferMinutes { get; set; } = 30;

    /// <summary>Hours ahead within which a venue's next free slot counts as soon.</summary>
    public int VenueSoonWindowHours { get; set; } = 3;

    /// <summary>Address of the web front end that links in notices point to.</summary>
    public string WebsiteUrl { get; set; } = "http://localhost:3000";

    /// <summary>The front end's venue-claim moderation page.</summary>
    public string VenueClaimsModerationPageUrl(string languageCode) => $"{WebsiteUrl.TrimEnd('/')}/{languageCode}/admin/venue-claims";

    /// <summary>The front end's console page of a venue.</summary>
    public string VenueConsolePageUrl(int venueId, string languageCode) => $"{WebsiteUrl.TrimEnd('/')}/{languageCode}/venues/{venueId}/console";

    /// <summary>Shared secret that peer instances send to /internal/live-refresh.</summary>
    public string? InternalBroadcastKey { get; set; }

    /// <summary>Distinct reporters with open reports from whom on a geo chat message is hidden from other readers.</summary>
    public int ReportsAutoHideReporters { get; set; } = 3;

    /// <summary>Base addresses of the peer instances that live pushes are fanned out to (loopback only).</summary>
    public string[] PeerInstances { get; set; } = [];


    /// <summary>The public web site, for links to its pages.</summary>
    public string SiteUrl { get; set; } = "https://aldeno.local";

    /// <summary>The web page of the e-mail preferences for a mail's token, in the language (the default one when null).</summary>
    public string EmailSettingsUrl(string token, Types.NotificationTopic? topic, string? language) =>
        $"{SiteUrl.TrimEnd('/')}/{language ?? LanguageCode}/settings/email?token={Uri.EscapeDataString(token ?? "")}"
        + (topic is { } t ? $"&topic={t}" : "");
}
