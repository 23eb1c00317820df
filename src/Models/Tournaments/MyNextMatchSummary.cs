using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// Compact "my next match" entry shown on the tournament details screen so
/// participants don't have to expand the full bracket to find their match.
/// Only one in-progress / scheduled match is exposed per participant — this is
/// a directive ("go play this one"), not a list.
/// </summary>
public class MyNextMatchSummary
{
    public int Id { get; set; }
    public string OpponentName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable: null while the opponent slot is still unfilled.
    /// </summary>
    public int? OpponentParticipantId { get; set; }
    /// <summary>
    /// Tells the client whether the badge is relevant before it reads SubmittedByMe.
    /// </summary>
    public TournamentMatchStatus Status { get; set; }
    public byte? TableNumber { get; set; }
    /// <summary>
    /// True when the match is awaiting confirmation AND the calling user is the
    /// side that submitted the score. The frontend uses this to flip the
    /// inline badge from "ждёт вашего подтверждения" to "должен подтвердить"
    /// so the submitter sees the flow move on after their tap.
    /// </summary>
    public bool SubmittedByMe { get; set; }
}
