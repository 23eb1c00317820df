using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// One match as the client sees it: slots, bracket links, scores, aligned rating facts and
/// confirmation timing.
/// </summary>
public class TournamentMatchResponse
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public int? Participant1Id { get; set; }
    public int? Participant1PlayerId { get; set; }
    public string Participant1Name { get; set; } = string.Empty;
    public string? Participant1AvatarPath { get; set; }
    public int? Participant2Id { get; set; }
    public int? Participant2PlayerId { get; set; }
    public string Participant2Name { get; set; } = string.Empty;
    public string? Participant2AvatarPath { get; set; }
    public int? Round { get; set; }
    public int? GroupNumber { get; set; }
    public int? RoundWithinGroup { get; set; }
    public BracketKind Bracket { get; set; }
    public byte? PlaceAwarded { get; set; }
    public int? NextMatchId { get; set; }
    public byte? NextMatchSlot { get; set; }
    public int? LoserNextMatchId { get; set; }
    public byte? LoserNextMatchSlot { get; set; }
    public byte? TableNumber { get; set; }
    public TournamentMatchStatus Status { get; set; }
    public byte? SetsToWin { get; set; }
    /// <summary>
    /// Decimal and nullable: null until a score exists.
    /// </summary>
    public decimal? Score1 { get; set; }
    public decimal? Score2 { get; set; }
    public bool IsWalkover { get; set; }
    public int? WalkoverWinnerId { get; set; }
    public int? GameId { get; set; }
    /// <summary>
    /// Rating before the game and its change, already aligned to slot 1 rather than to the game's
    /// player 1.
    /// </summary>
    public int? Participant1RatingBefore { get; set; }
    public int? Participant1RatingDelta { get; set; }
    public int? Participant2RatingBefore { get; set; }
    public int? Participant2RatingDelta { get; set; }
    /// <summary>
    /// Stays false when the match has no game, so false alone does not mean a rating was applied.
    /// </summary>
    public bool Participant1RatingNotApplied { get; set; }
    public bool Participant2RatingNotApplied { get; set; }
    /// <summary>
    /// Holds a participant id, not the player id that the model stores, and is null when the
    /// submitter is in neither slot.
    /// </summary>
    public int? SubmittedByParticipantId { get; set; }
    public DateTime? SubmitDate { get; set; }
    /// <summary>
    /// Deadline for the opponent to accept the submitted score; null when
    /// there is no pending submission.
    /// </summary>
    public DateTime? ConfirmDeadline { get; set; }
    /// <summary>
    /// Kept apart from ConfirmDate so the client can tell a confirmation made by the system from
    /// one made by a player.
    /// </summary>
    public bool ConfirmedBySystem { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public DateTime? CalledAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    /// <summary>
    /// A byte, so counts above 255 cannot be represented.
    /// </summary>
    public byte CallAttempts { get; set; }
    public DateTime? ConfirmDate { get; set; }
    public bool? AffectsPlacement { get; set; }
    public bool IsCarryOver { get; set; }

    /// <summary>
    /// Builds the wire shape for one match; safe with empty slots, because every participant lookup
    /// falls back to null or an empty string.
    /// </summary>
    public static TournamentMatchResponse From(TournamentMatchModel m)
    {
        // The engine stores the rating facts per (Player1Id, Player2Id) of the game; the
        // client wants them per tournament SLOT, so align them to this match's participants
        // (participants keep the Player1Id/Player2Id role across all of their matches).
        var (p1, p2) = MapRatingsToSlots(m);

        // Group fields are filled only when the round code passes GroupRoundCoding.IsGroupRound,
        // so the Round! unwrap inside never sees null.
        // AffectsPlacement and IsCarryOver are not set here, so they keep their defaults of null
        // and false.
        return new TournamentMatchResponse
        {
            Id = m.Id,
            TournamentId = m.TournamentId,
            Participant1Id = m.Participant1Id,
            // Nullable: null when the slot has no participant yet.
            Participant1PlayerId = m.Participant1?.PlayerId,
            Participant1Name = m.Participant1?.Player?.CustomName ?? m.Participant1?.Player?.Name ?? string.Empty,
            // Player avatar (profile photo) - null for walkovers / unset slots.
            Participant1AvatarPath = PlayerResponse.GetAvatarPath(m.Participant1?.Player?.Images ?? []),
            Participant2Id = m.Participant2Id,
            Participant2PlayerId = m.Participant2?.PlayerId,
            Participant2Name = m.Participant2?.Player?.CustomName ?? m.Participant2?.Player?.Name ?? string.Empty,
            Participant2AvatarPath = PlayerResponse.GetAvatarPath(m.Participant2?.Player?.Images ?? []),
            Round = m.Round,
            // Split the engine's synthetic per-group round codes back into
            // (group index, in-group round) so the client doesn't have to re-derive them
            // from a heuristic. Null for grand-final / single-elim rounds because they're
            // plain 1..N codes, not multi-group synthetic codes.
            GroupNumber = GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.GroupOf(m.Round!.Value) : null,
            RoundWithinGroup = GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.RoundWithinGroupOf(m.Round!.Value) : null,
            Bracket = m.Bracket,
            PlaceAwarded = m.PlaceAwarded,
            NextMatchId = m.NextMatchId,
            NextMatchSlot = m.NextMatchSlot,
            LoserNextMatchId = m.LoserNextMatchId,
            LoserNextMatchSlot = m.LoserNextMatchSlot,
            TableNumber = m.TableNumber,
            Status = m.Status,
            SetsToWin = m.SetsToWin,
            Score1 = m.Score1,
            Score2 = m.Score2,
            IsWalkover = m.IsWalkover,
            WalkoverWinnerId = m.WalkoverWinnerId,
            GameId = m.GameId,
            // Rating facts aligned to the tournament slots (see MapRatingsToSlots).
            Participant1RatingBefore = p1.Before,
            Participant1RatingDelta = p1.Delta,
            Participant1RatingNotApplied = p1.NotApplied,
            Participant2RatingBefore = p2.Before,
            Participant2RatingDelta = p2.Delta,
            Participant2RatingNotApplied = p2.NotApplied,
            // Recorded at submit time so the receipt can show the
            // "должен подтвердить" label inline from any screen that renders
            // the match — no separate status introduced.
            SubmittedByParticipantId = (m.SubmittedById.HasValue && (m.Participant1?.PlayerId == m.SubmittedById || m.Participant2?.PlayerId == m.SubmittedById))
                ? (m.Participant1?.PlayerId == m.SubmittedById ? m.Participant1Id : m.Participant2Id)
                : null,
            SubmitDate = m.SubmitDate,
            // Confirm deadline: the opponent has until SubmitDate + the confirmation
            // timeout to confirm a submitted score. Only meaningful for a pending
            // (ResultPendingConfirmation) match — null otherwise — so the client can show the timer
            // from any screen that renders the match.
            ConfirmDeadline = m.Status == TournamentMatchStatus.ResultPendingConfirmation && m.SubmitDate.HasValue
                ? m.SubmitDate.Value + TournamentService.ScoreConfirmationTimeout
                : null,
            ConfirmedBySystem = m.ConfirmedBySystem,
            ScheduledAt = m.ScheduledAt,
            CalledAt = m.CalledAt,
            StartedAt = m.StartedAt,
            EndedAt = m.EndedAt,
            CallAttempts = m.CallAttempts,
            ConfirmDate = m.ConfirmDate
        };
    }

    /// <summary>
    /// Aligns the per-(Player1, Player2) rating facts of the match's game to this match's slots:
    /// returns (before/delta/notApplied of <see cref="Participant1Id"/>, those of
    /// <see cref="Participant2Id"/>).
    /// </summary>
    private static ((int? Before, int? Delta, bool NotApplied) P1, (int? Before, int? Delta, bool NotApplied) P2) MapRatingsToSlots(
        TournamentMatchModel m)
    {
        var game = m.Game;
        // No game means no rating facts yet, so both slots report null rating and delta with
        // NotApplied false.
        if (game == null)
        {
            return ((null, null, false), (null, null, false));
        }

        // Game player 1 maps to slot 1 unless the game's first player is participant 2; a game
        // with no player 1 hand, or no participant 2, keeps the game order as is.
        var gameP1IsSlot1 = game.PlayerHand1?.PlayerId == null || m.Participant2?.PlayerId != game.PlayerHand1?.PlayerId;
        var gamePlayer1 = (
            Before: (int?)game.StartRatingPlayer1,
            Delta: (int?)game.RatingDelta1,
            NotApplied: game.RatingNotApplied1);
        var gamePlayer2 = (
            Before: (int?)game.StartRatingPlayer2,
            Delta: (int?)game.RatingDelta2,
            NotApplied: game.RatingNotApplied2);
        // Swapping the tuples keeps before, delta and not-applied together, so one participant's
        // three facts never mix with the other's.
        return gameP1IsSlot1 ? (gamePlayer1, gamePlayer2) : (gamePlayer2, gamePlayer1);
    }
}
