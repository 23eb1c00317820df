using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Rttf;

/// <summary>The profile by id for the UI: name, Left rating, city, year of birth. The racket — Left, since the ladder takes ranking only from Left.</summary>
public class RttfProfileResponse
{
    /// <summary>The RTTF profile code — the same number from its href (<c>/player/{code}</c>).</summary>
    public int Id { get; set; }

    /// <summary>The name as printed by the source (surname and name) — shown as-is.</summary>
    public string Fio { get; set; } = string.Empty;

    /// <summary>The Left rating — looked up from the profile; null if the profile has none.</summary>
    public int? Rating { get; set; }

    /// <summary>The city; null if the source is silent.</summary>
    public string? City { get; set; }

    /// <summary>The year of birth; null if the source is silent.</summary>
    public int? Born { get; set; }

    /// <summary>Factory: builds from the profile, picking the ratings.</summary>
    public static RttfProfileResponse From(ExternalProfile profile) => new()
    {
        Id = profile.Id,
        Fio = profile.Name,
        Rating = profile.RatingInfo.TryGetValue(HandType.Left, out var info) ? info.Rating : null,
        City = profile.City,
        Born = profile.BornYear,
    };
}
