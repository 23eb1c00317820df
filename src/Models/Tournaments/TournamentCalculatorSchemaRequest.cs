using System.ComponentModel.DataAnnotations;
using ALDENO.Tournaments;

namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// The "Swiss: choose schema" request: the pre-start dry-run for a participant
/// count and tables count, with an optional earliest start time.
/// </summary>
public class TournamentCalculatorSchemaRequest
{
    [Required]
    [Range(2, 255)]
    public int ParticipantCount { get; set; }

    [Required]
    [Range(1, 50)]
    public int TablesCount { get; set; }

    /// <summary>
    /// Earliest start time (UTC). Null = no start time given.
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// Cosmetic only, same as
    /// <see cref="TournamentCalculatorRequest.TargetDurationMinutes"/> — no logical bearing.
    /// </summary>
    [Range(30, 1440)]
    public int TargetDurationMinutes { get; set; } = 180;

    /// <summary>
    /// The Swiss schema to estimate.
    /// </summary>
    public TournamentSchema? Schema { get; set; }
}
