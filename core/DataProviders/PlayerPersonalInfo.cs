/*
 * Carries a player's personal values as settable properties, each beside a Show flag that governs
 * it; the phone alone has two flags, one for organizers and one for players.
 */
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>A player's personal data with a visibility flag for each value.</summary>
public class PlayerPersonalInfo
{
    public string? ContactPhone { get; set; }
    public bool ShowPhoneToOrganizers { get; set; }
    public bool ShowPhoneToPlayers { get; set; }
    public string? LiveCountryCode { get; set; }
    public string? LiveCity { get; set; }
    public bool ShowLivePlace { get; set; }
    public string? BirthCountryCode { get; set; }
    public string? BirthCity { get; set; }
    public bool ShowBirthPlace { get; set; }
    public int? BirthYear { get; set; }
    public bool ShowBirthYear { get; set; }
    public bool ShowTelegram { get; set; }
    public bool ShowRttf { get; set; }
    public bool ShowOtherRatings { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate or add to it without a check.
    /// </summary>
    public List<OtherRatingInput> OtherRatings { get; set; } = [];
}

public record OtherRatingInput(OtherRatingSystem System, string? Name, string? Url);
