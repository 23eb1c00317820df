namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// A row of a standings list — one player's place in a stage and his line (wins/losses, sets, points, ranking). API DTO of
/// <see cref="ALDENO.Tournaments.TournamentStandingEntry" />.
/// </summary>
public class TournamentStandingEntry
{
    /// <summary>
    /// The stage the row belongs to; together with GroupNumber it identifies which standings table
    /// the row sits in.
    /// </summary>
    public ALDENO.Types.TournamentStage Stage { get; set; }
    /// <summary>
    /// Null when the stage has no groups; rows of different groups share place numbers, so sort by
    /// group first.
    /// </summary>
    public int? GroupNumber { get; set; }
    public int Place { get; set; }
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public string? AvatarPath { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int SetsWon { get; set; }
    public int SetsLost { get; set; }
    /// <summary>
    /// Points are decimal, not int, so they pass through from the domain entry without rounding.
    /// </summary>
    public decimal PointsWon { get; set; }
    public decimal PointsLost { get; set; }
    public int WalkoverWins { get; set; }
    public int RankingPoints { get; set; }

    /// <summary>
    /// A field-by-field copy: a property added to the domain entry stays invisible to clients until
    /// it is also copied here.
    /// </summary>
    public static TournamentStandingEntry From(ALDENO.Tournaments.TournamentStandingEntry e) => new()
    {
        Stage = e.Stage, GroupNumber = e.GroupNumber,
        Place = e.Place, PlayerId = e.PlayerId, PlayerName = e.PlayerName, AvatarPath = e.AvatarPath,
        Wins = e.Wins, Losses = e.Losses,
        SetsWon = e.SetsWon, SetsLost = e.SetsLost,
        PointsWon = e.PointsWon, PointsLost = e.PointsLost,
        WalkoverWins = e.WalkoverWins, RankingPoints = e.RankingPoints,
    };
}
