/*
 * Turns a tournament into a calendar event and writes it as iCalendar text. TournamentCalendar
 * decides whether a player may get the event or its cancellation. Build fills times, an estimated
 * duration, location, description and links for Google Calendar, Outlook and webcal.
 * IcsCalendarWriter renders the event either published with reminders (a fixed day and hour, or
 * minutes parsed by TryParseAlarms) or as a cancellation one sequence higher. Text lines are
 * escaped and folded to 75 octets.
 */
using System.Globalization;
using System.Text;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Tournaments.Calendar;

/// <summary>A tournament as a calendar event.</summary>
public class TournamentCalendarEvent
{
    public string Uid { get; set; } = string.Empty;
    /// <summary>
    /// Taken from the tournament's Version and written as SEQUENCE; a cancellation uses this value
    /// plus one.
    /// </summary>
    public long Sequence { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public short? UtcOffsetMinutes { get; set; }
    public string? TimeZoneId { get; set; }
    public int DurationMinutes { get; set; }
    /// <summary>
    /// True when the end time comes from the schema estimate instead of DefaultDurationMinutes.
    /// </summary>
    public bool DurationCalculated { get; set; }
    public string DurationNote { get; set; } = string.Empty;
    public string? PlaceName { get; set; }
    public string? PlaceAddress { get; set; }
    /// <summary>
    /// The venue name and address joined with ", ", or null when both are blank.
    /// </summary>
    public string? Location { get; set; }
    /// <summary>
    /// Latitude comes from the venue point's Y and Longitude from its X.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    /// <summary>The webcal link that adds the event on a phone.</summary>
    public string PhoneUrl { get; set; } = string.Empty;
    public string GoogleUrl { get; set; } = string.Empty;
    public string OutlookUrl { get; set; } = string.Empty;
}

public static class TournamentCalendar
{
    /// <summary>Length of a tournament whose format gives no estimate.</summary>
    public const int DefaultDurationMinutes = 180;

    /// <summary>A published or running tournament with a start date, asked for by its manager or an active participant.</summary>
    public static bool IsAvailable(TournamentModel t, int playerId) =>
        t.StartDate is not null && t.Status is TournamentStatus.Ready or TournamentStatus.InProgress
        && (t.IsManagedBy(playerId) || t.Participants.Any(p => p.PlayerId == playerId && p.IsActive));

    /// <summary>The event no longer stands for a manager or participant (cancelled, or the player left) and has a start date.</summary>
    public static bool IsCancellationAvailable(TournamentModel t, int playerId) =>
        t.StartDate is not null && !IsAvailable(t, playerId) && (t.IsManagedBy(playerId) || t.Participants.Any(p => p.PlayerId == playerId));

    public static TournamentCalendarEvent Build(TournamentModel t, int playerId, Translation translation, AldenoConfiguration configuration)
    {
        // Only active participants count toward the estimate and the duration note.
        int players = t.Participants.Count(p => p.IsActive);
        // A stored Schema comes first; otherwise a schema is normalised from type, plan and sets.
        // A Ladder tournament, or one with no type, has no schema and falls back to the default
        // duration.
        var schema = t.Schema ?? (t.TournamentType is TournamentType type and not TournamentType.Ladder
            ? SchemaCalculator.Normalize(type, t.Plan, t.SetsInMatch) : null);
        // An estimate needs a schema and at least 2 active players; the table count defaults to 1.
        int? estimated = schema is not null && players >= 2
            ? new TournamentCalculator().EstimateBySchema(players, t.TablesCount ?? 1, DefaultDurationMinutes, schema).TotalDurationMinutes
            : null;
        // Both availability checks require a start date. Without one, .Value throws
        // InvalidOperationException.
        var start = t.StartDate!.Value;
        var end = start.AddMinutes(estimated ?? DefaultDurationMinutes);
        // Trimming the trailing slash avoids a double slash before "tournaments".
        var url = $"{configuration.SiteUrl.TrimEnd('/')}/tournaments/{t.Id}";
        // The venue's Place is used, or the tournament's Place when the venue gives none; blank
        // parts are dropped.
        var location = string.Join(", ", new[] { t.Venue?.Name, t.Venue?.Place ?? t.Place }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var organizer = t.Organizer?.CustomName ?? t.Organizer?.Name ?? t.Organizer?.TelegramUsername;
        var description = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(t.Description)) description.AppendLine(t.Description);
        if (organizer is not null) description.AppendLine(string.Format(translation.Calendar_Organizer, organizer));
        description.Append(string.Format(translation.Calendar_Link, url));
        var title = "🏓 " + t.Name;
        // Both formats print the value as given and append Z without converting, so StartDate is
        // treated as UTC.
        string Utc(DateTime d) => d.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string Iso(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        string Escape(string s) => Uri.EscapeDataString(s);
        return new TournamentCalendarEvent
        {
            Uid = $"tournament-{t.Id}@{new Uri(configuration.SiteUrl).Host}",
            Sequence = t.Version,
            Title = title,
            StartUtc = start,
            EndUtc = end,
            UtcOffsetMinutes = t.StartDateUtcOffsetMinutes,
            DurationMinutes = (int)(end - start).TotalMinutes,
            DurationCalculated = estimated is not null,
            DurationNote = estimated is not null ? string.Format(translation.Calendar_Duration_Calculated, players) : translation.Calendar_Duration_Default,
            PlaceName = t.Venue?.Name,
            PlaceAddress = t.Venue?.Place ?? t.Place,
            Location = location.Length > 0 ? location : null,
            Latitude = t.Venue?.Location?.Y,
            Longitude = t.Venue?.Location?.X,
            Description = description.ToString(),
            Url = url,
            PhoneUrl = $"webcal://{url[(url.IndexOf("://", StringComparison.Ordinal) + 3)..]}/calendar.ics",
            GoogleUrl = $"https://calendar.google.com/calendar/render?action=TEMPLATE&text={Escape(title)}&dates={Utc(start)}/{Utc(end)}&details={Escape(description.ToString())}&location={Escape(location)}",
            OutlookUrl = $"https://outlook.live.com/calendar/0/deeplink/compose?subject={Escape(title)}&startdt={Iso(start)}&enddt={Iso(end)}&body={Escape(description.ToString())}&location={Escape(location)}",
        };
    }
}

public enum AlarmStyle
{
    Unset = 0,
    Display = 1,
    Audio = 2,
}

/// <summary>Writes events as iCalendar (RFC 5545) text.</summary>
public static class IcsCalendarWriter
{
    /// <summary>Reminders a day and an hour before the start.</summary>
    private static readonly string[] AlarmTriggers = ["-P1D", "-PT1H"];

    /// <summary>"display" or "audio" (any case); Unset otherwise.</summary>
    public static AlarmStyle ParseStyle(string value) =>
        value.All(char.IsLetter) && Enum.TryParse<AlarmStyle>(value, true, out var style) && style != AlarmStyle.Unset && Enum.IsDefined(style) ? style : AlarmStyle.Unset;

    /// <summary>
    /// Uses the fixed reminders, one day and one hour before the start.
    /// </summary>
    public static string Write(TournamentCalendarEvent e, DateTime nowUtc, AlarmStyle style) => Write(e, nowUtc, style, AlarmTriggers);

    /// <summary>Up to 3 comma-separated reminder times in minutes before the start, each 0 to 1440.</summary>
    public static bool TryParseAlarms(string? value, out IReadOnlyList<int> minutes)
    {
        // Null gives no parts; blank entries and surrounding spaces are dropped.
        var parts = (value ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None accepts digits only, so "-5" and "+5" fail, and values above 1440 fail
        // as well. Each failure becomes −1, and Distinct collapses repeats.
        var list = parts.Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var m) && m <= 1440 ? m : -1).Distinct().ToList();
        // The list is assigned even on failure, when it contains −1.
        minutes = list;
        // Counted after duplicates are removed. Example: "60, 1440,60" gives [60, 1440] and true;
        // "2000" gives [−1] and false; an empty string gives no alarms and true.
        return list.Count <= 3 && !list.Contains(-1);
    }

    /// <summary>The event with display reminders the given minutes before the start.</summary>
    public static string Write(TournamentCalendarEvent e, IReadOnlyList<int> alarmMinutes, DateTime nowUtc) =>
        Write(e, nowUtc, AlarmStyle.Display, alarmMinutes.Select(m => $"-PT{m}M"));

    private static string Write(TournamentCalendarEvent e, DateTime nowUtc, AlarmStyle style, IEnumerable<string> triggers)
    {
        var alarms = new StringBuilder();
        foreach (var trigger in triggers)
        {
            // One VALARM per trigger, all with the same action.
            alarms.Append("BEGIN:VALARM\r\n").Append($"ACTION:{(style == AlarmStyle.Audio ? "AUDIO" : "DISPLAY")}\r\n")
                .Append($"TRIGGER:{trigger}\r\n");
            // Display alarms carry the title as DESCRIPTION, which RFC 5545 requires for DISPLAY
            // but not for AUDIO.
            if (style != AlarmStyle.Audio) alarms.Append(Line("DESCRIPTION", e.Title));
            alarms.Append("END:VALARM\r\n");
        }
        // The published form carries the event's own sequence and the status CONFIRMED.
        return Calendar("PUBLISH", e, nowUtc, e.Sequence, "CONFIRMED", alarms.ToString());
    }

    /// <summary>The cancellation of the event, one sequence after it.</summary>
    public static string WriteCancellation(TournamentCalendarEvent e, DateTime nowUtc) =>
        Calendar("CANCEL", e, nowUtc, e.Sequence + 1, "CANCELLED", "");

    private static string Calendar(string method, TournamentCalendarEvent e, DateTime now, long sequence, string status, string alarms)
    {
        static string Utc(DateTime d) => d.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var s = new StringBuilder();
        // Every line ends in CRLF as iCalendar requires. DTSTAMP is the time of writing, not of
        // the event.
        s.Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//ALDENO//Tournaments//EN\r\nCALSCALE:GREGORIAN\r\n").Append($"METHOD:{method}\r\n")
            .Append("BEGIN:VEVENT\r\n").Append(Line("UID", e.Uid)).Append($"SEQUENCE:{sequence}\r\n").Append($"DTSTAMP:{Utc(now)}\r\n")
            .Append($"DTSTART:{Utc(e.StartUtc)}\r\n").Append($"DTEND:{Utc(e.EndUtc)}\r\n").Append(Line("SUMMARY", e.Title))
            .Append(Line("DESCRIPTION", e.Description)).Append(Line("URL", e.Url)).Append($"STATUS:{status}\r\n");
        // LOCATION is written only when set, and GEO only when both coordinates exist. The
        // invariant culture keeps a decimal point instead of a comma.
        if (e.Location is not null) s.Append(Line("LOCATION", e.Location));
        if (e.Latitude is double lat && e.Longitude is double lon)
            s.Append($"GEO:{lat.ToString(CultureInfo.InvariantCulture)};{lon.ToString(CultureInfo.InvariantCulture)}\r\n");
        // The alarms sit inside the VEVENT, before it closes.
        return s.Append(alarms).Append("END:VEVENT\r\nEND:VCALENDAR\r\n").ToString();
    }

    /// <summary>A property line with its text escaped and folded at 75 octets.</summary>
    private static string Line(string name, string value)
    {
        // Backslashes are escaped first so the backslashes added afterwards are not doubled, and
        // CRLF is replaced before LF so it becomes a single \n. Example: "a,b;c" becomes
        // "a\,b\;c".
        var text = name + ":" + value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
        var folded = new StringBuilder();
        int octets = 0;
        // Octets are counted in UTF-8 per rune, so a multi-byte character such as the 4-byte emoji
        // in titles is never split across a fold.
        foreach (var rune in text.EnumerateRunes())
        {
            int length = rune.Utf8SequenceLength;
            // Folding inserts CRLF and a space. The space counts as the first octet of the new
            // line, so continuation lines carry at most 74 octets of text.
            if (octets + length > 75)
            {
                folded.Append("\r\n ");
                octets = 1;
            }
            folded.Append(rune.ToString());
            octets += length;
        }
        // Every property line ends with its own CRLF.
        return folded.Append("\r\n").ToString();
    }
}
