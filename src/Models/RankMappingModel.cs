/*
 * Immutable pairing of a Rank with a rating, set only at initialization.
 */
using ALDENO.Services;

namespace ALDENO.API.Models;

public record RankMappingModel
{
    public Rank Rank { get; init; }
    public int Rating { get; init; }
}
