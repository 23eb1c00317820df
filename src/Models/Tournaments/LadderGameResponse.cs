/*
 * API shape for one recorded ladder game: who recorded it against whom, the set counts, status and
 * decision details, the linked game id, and the rating changes.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class LadderGameResponse
{
    public int Id { get; set; }
    public int RecordedByParticipantId { get; set; }
    public int OpponentParticipantId { get; set; }
    public int SetsRecorder { get; set; }
    public int SetsOpponent { get; set; }
    public DateTime CreatedAt { get; set; }
    public LadderGameStatus Status { get; set; }
    public LadderRejectReason? RejectReason { get; set; }
    public DateTime? DecidedAt { get; set; }
    public int? GameId { get; set; }
    public int? RatingDeltaRecorder { get; set; }
    public int? RatingDeltaOpponent { get; set; }

    /// <summary>
    /// Rating deltas come from LadderPairing.RatedDeltas. When it returns null, both delta fields
    /// stay null; otherwise Item1 goes to the recorder and Item2 to the opponent.
    /// </summary>
    public static LadderGameResponse From(TournamentLadderGameModel g)
    {
        var deltas = LadderPairing.RatedDeltas(g);
        return new LadderGameResponse
        {
            Id = g.Id,
            RecordedByParticipantId = g.RecordedByParticipantId,
            OpponentParticipantId = g.OpponentParticipantId,
            SetsRecorder = g.SetsRecorder,
            SetsOpponent = g.SetsOpponent,
            CreatedAt = g.CreatedAt,
            Status = g.Status,
            RejectReason = g.RejectReason,
            DecidedAt = g.DecidedAt,
            GameId = g.GameId,
            RatingDeltaRecorder = deltas?.Item1,
            RatingDeltaOpponent = deltas?.Item2,
        };
    }
}
