/*
 * Plain data for one profile read from a rating site, with its ratings keyed by hand type;
 * RttfProfileProvider fills it from a page.
 */
using ALDENO.Types;

namespace ALDENO.ExternalRatings.Models;

/// <summary>A profile read from an outside rating registry.</summary>
public class ExternalProfile
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? City { get; set; }
    public int? BornYear { get; set; }
    public IReadOnlyDictionary<HandType, ExternalRatingInfo> RatingInfo { get; set; } = new Dictionary<HandType, ExternalRatingInfo>();
}

public record ExternalRatingInfo(int Rating);
