/*
 * Carries a player's personal fields, each paired with its visibility flags, and ToPersonalInfo
 * copies them one-to-one into the data layer's PlayerPersonalInfo.
 */
using ALDENO.DataProviders;

namespace ALDENO.API.Models.Requests;

/// <summary>
/// The privacy-aware personal data fields. Each visibility flag pairs with a value and decides who
/// may see it — see <see cref="PlayerPersonalInfo"/>.
/// </summary>
public class PersonalInfoRequest
{
    /// <summary>
    /// The phone has two flags, one for organizers and one for other players; each other value
    /// group has a single flag.
    /// </summary>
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
    /// ToPersonalInfo turns a null list into an empty one.
    /// </summary>
    public List<OtherRatingRequest>? OtherRatings { get; set; }

    /// <summary>
    /// Every scalar field is copied unchanged. OtherRatings becomes a list of OtherRatingInput in
    /// request order, and a missing list becomes an empty list, so the result's list itself is
    /// never null. A null entry inside the list is carried through as a null element rather than
    /// dropped.
    /// </summary>
    internal PlayerPersonalInfo ToPersonalInfo() =>
        new()
        {
            ContactPhone = ContactPhone,
            ShowPhoneToOrganizers = ShowPhoneToOrganizers,
            ShowPhoneToPlayers = ShowPhoneToPlayers,
            LiveCountryCode = LiveCountryCode,
            LiveCity = LiveCity,
            ShowLivePlace = ShowLivePlace,
            BirthCountryCode = BirthCountryCode,
            BirthCity = BirthCity,
            ShowBirthPlace = ShowBirthPlace,
            BirthYear = BirthYear,
            ShowBirthYear = ShowBirthYear,
            ShowTelegram = ShowTelegram,
            ShowRttf = ShowRttf,
            ShowOtherRatings = ShowOtherRatings,
            OtherRatings = OtherRatings?.Select(r => r is null ? null! : new OtherRatingInput(r.System, r.Name, r.Url)).ToList()
                ?? [],
        };
}
