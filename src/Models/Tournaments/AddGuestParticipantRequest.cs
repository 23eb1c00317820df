/*
 * Request body for adding a guest participant by name, with a hand type and an optional starting
 * rating.
 */
using System.ComponentModel.DataAnnotations;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class AddGuestParticipantRequest
{
    [Required]
    [MaxLength(255)]
    public string Name { get; set; } = string.Empty;

    public HandType HandType { get; set; }

    /// <summary>Стартовый рейтинг гостя.</summary>
    [Range(100, 3000)]
    public int? SeedRating { get; set; }
}
