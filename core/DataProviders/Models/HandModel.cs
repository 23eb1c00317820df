using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>One rating line of a player.</summary>
public class HandModel
{
    public const int DefaultRating = 1000;

    public int Id { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public HandType HandType { get; set; }
    public int Rating { get; set; } = DefaultRating;
    public int Games { get; set; }
    public int QualificationPoints { get; set; }
    public bool IsRated { get; set; }

    /// <summary>The owner's display name; needs <see cref="Player"/> loaded.</summary>
    [NotMapped]
    public string? Name => Player?.CustomName ?? Player?.Name;

    /// <summary>The owner's images; needs <see cref="Player"/> loaded.</summary>
    [NotMapped]
    public IList<ImageModel> Images => Player?.Images ?? new List<ImageModel>();
}
