using System.ComponentModel.DataAnnotations;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// A ladder game's list meta, built only when <c>TournamentType == Ladder</c>.
/// The counts drive the list screen's avatar-stack + Mine chip + banner.
/// </summary>
public class LadderListSummary
{
    /// <summary>Total recorded games = <c>ladderGames.length</c>.</summary>
    public int GamesCount { get; set; }

    /// <summary>Distinct <b>valuable</b> games.</summary>
    public int RatedCount { get; set; }

    /// <summary>Games that drive the rating table.</summary>
    public int ConfirmedCount { get; set; }

    /// <summary>Games awaiting confirmation (<c>Recorded</c>).</summary>
    public int PendingCount { get; set; }

    /// <summary>Games awaiting <i>my</i> confirmation — only while live.
    /// 0 otherwise, and 0 for an unauthenticated caller (no id).</summary>
    public int AwaitingMeCount { get; set; }

    /// <summary>Games I recorded or play — drives the "My" chip. 0 unauthenticated.</summary>
    public int MyGamesCount { get; set; }

    /// <summary>
    /// Returns null for any tournament that is not a ladder, so callers can attach the summary
    /// unconditionally. A requesterId of 0 or below means an unauthenticated caller.
    /// </summary>
    public static LadderListSummary? From(TournamentModel m, int requesterId)
    {
        if (m.TournamentType != TournamentType.Ladder)
            return null;

        // Resolves the caller's participant id in this tournament; games refer to participants,
        // not players. It stays null when the caller is anonymous or not registered, which zeroes
        // both "me" counts.
        var mine = requesterId > 0
            ? m.Participants.FirstOrDefault(p => p.PlayerId == requesterId)?.Id
            : null;

        var games = m.LadderGames;
        var summary = new LadderListSummary
        {
            GamesCount = games.Count,
        };
        // Several ladder entries can share one rated game, so valuable games are de-duplicated by
        // game id. Entries with no linked game are skipped.
        summary.RatedCount = games
            .Select(g => g.Game)
            .Where(g => g != null && g.IsValuable)
            .DistinctBy(g => g!.Id)
            .Count();
        // Which statuses count as confirmed is decided by LadderPairing.Counts, so this stays in
        // step with the rating table.
        summary.ConfirmedCount = games.Count(g => LadderPairing.Counts(g.Status));
        summary.PendingCount = games.Count(g => g.Status == LadderGameStatus.Recorded);
        summary.AwaitingMeCount = mine != null && m.Status == TournamentStatus.InProgress
            ? games.Count(g => g.Status == LadderGameStatus.Recorded
                               && g.OpponentParticipantId == mine)
            : 0;
        summary.MyGamesCount = mine is { } me
            ? games.Count(g => g.Status is not (LadderGameStatus.Void or LadderGameStatus.Rejected)
                               && (g.RecordedByParticipantId == me || g.OpponentParticipantId == me))
            : 0;
        return summary;
    }
}

/// <summary>
/// One game result from the recorder's side. The recorder's participant is implied by the caller,
/// so only the opponent is sent.
/// </summary>
public class RecordLadderGameRequest
{
    public int OpponentParticipantId { get; set; }

    /// <summary>Sets won by the recording player (recorder = set1). 0..99.</summary>
    [Range(0, 99)]
    public int SetsMine { get; set; }

    [Range(0, 99)]
    public int SetsOpponent { get; set; }

    /// <summary>
    /// Maps to the domain entry in the order opponent, recorder's sets, opponent's sets.
    /// </summary>
    internal LadderEntry ToEntry()
        => new LadderEntry(OpponentParticipantId, SetsMine, SetsOpponent);
}

/// <summary>
/// Batch — final score of every played match (1..100 items).
/// </summary>
public class RecordLadderGamesRequest
{
    /// <summary>
    /// Between 1 and 100 results per batch; an empty list fails validation.
    /// </summary>
    [Required]
    [MinLength(1)]
    [MaxLength(100)]
    public List<RecordLadderGameRequest> Items { get; set; } = [];
}

/// <summary>
/// Batch response — the newly-recorded games.
/// </summary>
public class LadderRecordResponse
{
    public List<LadderGameResponse> Games { get; set; } = [];
}

public class RejectLadderGameRequest
{
    /// <summary>
    /// EnumDataType rejects numeric values that are not defined members of the enum.
    /// </summary>
    [EnumDataType(typeof(LadderRejectReason))]
    public LadderRejectReason Reason { get; set; }
}

public class LadderAutoConfirmRequest
{
    /// <summary>null | 1 | 3 — light-player mode.</summary>
    [AllowedValues(null, 1, 3)]
    public int? AutoConfirmDays { get; set; }
}

/// <summary>
/// Setup-phase auto-start toggle. Only allowed while <c>Upcoming</c>.
/// </summary>
public class LadderAutoStartRequest
{
    public bool AutoStart { get; set; }
}

public class LadderFinishRequest
{
    /// <summary>
    /// The match's single <c>AutoConfirmDays</c> (null | 1 | 3) — applies to
    /// ALL matches.
    /// </summary>
    [AllowedValues(null, 1, 3)]
    public int? AutoConfirmDays { get; set; }

    /// <summary>
    /// Registration scope: Open (default) / Locked / SelfOnly / Off.
    /// </summary>
    [EnumDataType(typeof(LadderRegMode))]
    public LadderRegMode RegMode { get; set; }
}

/// <summary>
/// Setup-phase ladder-tuning request: set target, balance, tiebreak and the
/// seating mode. Any subset updates live.
/// </summary>
public class UpdateLadderRulesRequest
{
    /// <summary>
    /// Each null field leaves that rule unchanged, so a partial update touches only the fields that
    /// are sent.
    /// </summary>
    public int? SetsInMatch { get; set; }
    public bool? Balance { get; set; }
    public bool? Tiebreak { get; set; }

    /// <summary>Straight (button order) or Serpentine. Omitted = unchanged.</summary>
    [EnumDataType(typeof(LadderSeatingMode))]
    public LadderSeatingMode? Seating { get; set; }
}
