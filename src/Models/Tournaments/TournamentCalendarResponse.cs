/*
 * Copies a prepared calendar event field by field into the API response, deriving nothing itself.
 * Start and end are UTC; UtcOffsetMinutes and TimeZoneId let the client show local time, and the
 * add-to-calendar links arrive already built.
 */
using ALDENO.Tournaments.Calendar;

namespace ALDENO.API.Models.Tournaments;

/// <summary>The tournament's synthetic ICS event: the date, the duration
/// estimate, and the venue location.</summary>
public class TournamentCalendarResponse
{
    public string Uid { get; set; } = string.Empty;
    /// <summary>
    /// Uid and Sequence match the iCalendar UID and SEQUENCE properties, which identify the event
    /// and order its revisions.
    /// </summary>
    public long Sequence { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    /// <summary>Offset from UTC (min, east-positive) AT <see cref="StartUtc"/>; null = timezone unset.</summary>
    public int? UtcOffsetMinutes { get; set; }
    public string? TimeZoneId { get; set; }
    public int DurationMinutes { get; set; }
    public bool DurationCalculated { get; set; }
    public string DurationNote { get; set; } = string.Empty;
    public string? PlaceName { get; set; }
    public string? PlaceAddress { get; set; }
    public string? Location { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string PhoneUrl { get; set; } = string.Empty;
    public string GoogleUrl { get; set; } = string.Empty;
    public string OutlookUrl { get; set; } = string.Empty;

    /// <summary>
    /// A one-to-one copy: a field added to the event appears in the response only once it is listed
    /// here.
    /// </summary>
    public static TournamentCalendarResponse From(TournamentCalendarEvent e) => new()
    {
        Uid = e.Uid,
        Sequence = e.Sequence,
        Title = e.Title,
        StartUtc = e.StartUtc,
        EndUtc = e.EndUtc,
        UtcOffsetMinutes = e.UtcOffsetMinutes,
        TimeZoneId = e.TimeZoneId,
        DurationMinutes = e.DurationMinutes,
        DurationCalculated = e.DurationCalculated,
        DurationNote = e.DurationNote,
        PlaceName = e.PlaceName,
        PlaceAddress = e.PlaceAddress,
        Location = e.Location,
        Latitude = e.Latitude,
        Longitude = e.Longitude,
        Description = e.Description,
        Url = e.Url,
        PhoneUrl = e.PhoneUrl,
        GoogleUrl = e.GoogleUrl,
        OutlookUrl = e.OutlookUrl,
    };
}
