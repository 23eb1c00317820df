/*
 * Result of editing a match score: the updated match, how the edit affects the tournament, and
 * warning text for the case where it no longer does.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;

namespace ALDENO.API.Models.Tournaments;

public class EditMatchScoreResponse
{
    public TournamentMatchResponse Match { get; set; }
    public ScoreEditImpact Impact { get; set; }

    /// <summary>
    /// True only for PostWorm impact, the same case in which From fills Warning; From leaves
    /// Warning null for every other impact.
    /// </summary>
    public bool DoesNotAffectTournament => Impact == ScoreEditImpact.PostWorm;

    public string Warning { get; set; }

    public static EditMatchScoreResponse From(TournamentMatchModel match, ScoreEditImpact impact)
        => new()
        {
            Match = TournamentMatchResponse.From(match),
            Impact = impact,
            Warning = impact == ScoreEditImpact.PostWorm
                ? "The score was saved, but this match no longer affects the tournament: later matches have already been played or the next round was already decided."
                : null,
        };
}
