using System.ComponentModel.DataAnnotations;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// The calculator request: participant count, tables, tournament type and sets per match.
/// </summary>
public class TournamentCalculatorRequest
{
    [Required]
    [Range(2, 255)]
    public int ParticipantCount { get; set; }

    [Required]
    [Range(1, 50)]
    public int TablesCount { get; set; }

    [Required]
    public TournamentType TournamentType { get; set; }

    [Required]
    [Range(1, 7)]
    public int SetsInMatch { get; set; } = 3;

    /// <summary>
    /// The "Match time (estimate)" value; cosmetic — durations are derived from
    /// SetsInMatch, not from this field.
    /// </summary>
    [Range(30, 1440)]
    public int TargetDurationMinutes { get; set; } = 180;
}
