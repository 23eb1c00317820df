using System.ComponentModel.DataAnnotations;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class MoveMatchRequest
{
    /// <summary>Target physical table (1..50, the domain Table[] bound).</summary>
    [Required]
    [Range(1, 50)]
    public byte TableNumber { get; set; }
}

public class SetRecapRequest
{
    /// <summary>Recap body, ≤ 5000 chars. Omit/null clears it.</summary>
    [MaxLength(5000)]
    public string? Text { get; set; }
}

public class SetStageSetsRequest
{
    /// <summary>The stage whose sets-to-win is set.</summary>
    [Required]
    public TournamentStage Stage { get; set; }

    /// <summary>SetsToWin for the stage — 1..5 per the FE slider cap, independent of SetsInMatch.</summary>
    [Required]
    [Range(1, 5)]
    public byte SetsToWin { get; set; }
}

public class SetTablesCountRequest
{
    /// <summary>New TablesCount (1..50, the domain Table[] bound).</summary>
    [Required]
    [Range(1, 50)]
    public byte TablesCount { get; set; }
}

public class StartTournamentRequest
{
    [Required]
    public TournamentType TournamentType { get; set; }

    /// <summary>
    /// Round layout for Swiss: <c>Linear</c> (one big swiss, default) or
    /// <c>TopCut</c> (mini-swiss groups + a playoff on the leaders).
    /// Ignored for every other type.
    /// </summary>
    public TournamentSchema? Schema { get; set; }

    /// <summary>
    /// How many tables the tournament uses (1..50).
    /// </summary>
    [Required]
    [Range(1, 50)]
    public byte TablesCount { get; set; } = 1;

    /// <summary>
    /// Per-tournament toggle for the auto-call after each match: when true the
    /// server announces the next match on result + assignment.
    /// Null = leave unchanged, false = organiser off.
    /// </summary>
    public bool? AutoCallEnabled { get; set; }
}

public class SubmitMatchScoreRequest
{
    [Required]
    [Range(0, 99.9)]
    public decimal Score1 { get; set; }

    [Required]
    [Range(0, 99.9)]
    public decimal Score2 { get; set; }
}
