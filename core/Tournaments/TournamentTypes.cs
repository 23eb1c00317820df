using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// Why a tournament command was refused. The controllers of different versions name some refusals differently
/// (NotFound/TournamentNotFound, Forbidden/NotOrganizer/...); each method returns the names its callers map.
/// </summary>
public enum TournamentServiceError
{
    AccessLocked, AlreadyConfirmed, AlreadyFinished, AlreadyRegistered, AlreadyStarted, AlreadyStartedOrDone,
    AnnounceTopicInvalid, CancellationClosed, CannotRevertToDraft, ClosedTournament, CoOrganizerDuplicate,
    CoOrganizerInvalidPlayer, CoOrganizerIsOrganizer, CoOrganizerLimitReached, CoOrganizerNotFound,
    CorrectionWindowExpired, DeclinedNotFound, DuplicateParticipantName, Finished, Forbidden, ForbiddenNotOrganizer,
    FormatLockedByPlay, FormatNotAllowed, GameNotPending, GradePointsOutOfRange, GuestNotAllowedInLadder,
    GuestResultNotEditable, InvalidAutoConfirmDays, InvalidCoOrganizer, InvalidInput, InvalidLadderAutoConfirmDays,
    InvalidLadderSetsCount, InvalidSeedRating, InvalidSetsNeeded, InvalidState, InvalidStatus, LadderDivisionOverCap,
    LadderGameNotFound, LadderOnly, LadderRefUnknown, LadderRequired, LinkGuestAlreadyParticipant,
    LinkGuestDuplicateRequest, LinkGuestNotLinkable, LinkGuestPlayerNotLinkable, LinkGuestRequestDeclined,
    LinkRequestAlreadyDecided, LinkRequestNotFound, MatchAlreadyCompleted, MatchCannotTie, MatchNotAssigned,
    MatchNotCallable, MatchNotCalled, MatchNotCompleted, MatchNotFound, MatchNotReady, MatchNotStarted,
    NeedsOriginalOrganizer, NoVacancyToWait, NotALadder, NotAllParticipantsConfirmed, NotAuthorized, NotCoOrganizer,
    NotEditable, NotEnoughParticipants, NotFound, NotGameOpponent, NotInProgress, NotOpponent, NotOrganizer,
    NotParticipant, NotRegistrationPhase, NotTournamentCreator, NothingToCancel, OpponentNotParticipant, OrganizerOnly,
    ParticipantAlreadyConfirmed, ParticipantNotFound, ParticipantRemovedFromTournament, ParticipantsNotConfirmed,
    PlayerAlreadyAtTable, RatingDependsOnLaterMatches, RatingOutOfBounds, RatingOutOfRange, RatingRequirementsNotMet,
    RecorderNotParticipant, RegistrationClosed, Removed, RosterFull, ScoreOutOfRange, SetsInMatchOutOfRange,
    StageNotInFormat, StartDateInPast, TableNumberOutOfRange, TableNumberRequired, TableOccupied, TablesInUse,
    TooManyCoOrganizers, TournamentAlreadyStarted, TournamentFull, TournamentGuestTooOld, TournamentHasOpenMatches,
    TournamentIsLadder, TournamentNotActive, TournamentNotFound, TournamentSetsToWinOutOfRange, ValidationFailed,
    WaitlistEntryNotFound, WalkoverScoreNotEditable, WrongSignupChannel
}

/// <summary>A co-organizer to set, with the right to finish the tournament.</summary>
public record CoOrganizerInput(int PlayerId, bool CanFinish);

/// <summary>A ladder's rules.</summary>
public record LadderSettings(bool Balance, bool Tiebreak, bool EvenOnly, byte? AutoConfirmDays, bool? AutoStart, LadderSeatingMode? Seating);

/// <summary>One ladder result from the recorder's side.</summary>
public record LadderEntry(int OpponentParticipantId, int SetsMine, int SetsOpponent);

/// <summary>A sparse change of a tournament's settings; null keeps the stored value.</summary>
public class TournamentUpdate
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public TournamentStatus? Status { get; init; }
    public TournamentAccess? Access { get; init; }
    public byte? SetsInMatch { get; init; }
    public DateTime? StartDate { get; init; }
    public short? StartDateUtcOffsetMinutes { get; init; }
    public DateTime? RegistrationDeadline { get; init; }
    public string? PlaceAddress { get; init; }
    public int? VenueId { get; init; }
    public int? MinRating { get; init; }
    public int? MaxRating { get; init; }
    public bool? OnlyRated { get; init; }
    public bool? OnlyChatMembers { get; init; }
    public byte? MinParticipants { get; init; }
    public byte? MaxParticipants { get; init; }
    public string? EntryFeeNote { get; init; }
    public ResultInputMode? ResultInputMode { get; init; }
    public string? WalkoverScore { get; init; }
    public bool? AutoCallEnabled { get; init; }
    public int? ChatId { get; init; }
    public int? AnnounceTopicId { get; init; }
    public short? AnnounceRepostAfterMessages { get; init; }
    public byte? AnnounceRepostAfterHours { get; init; }
    public TournamentSchema? Plan { get; init; }
    public List<CoOrganizerInput>? CoOrganizers { get; init; }
    public LadderSettings? Ladder { get; init; }
}

/// <summary>What a score correction did to the tournament.</summary>
public enum ScoreEditImpact
{
    /// <summary>The correction counts in the tournament.</summary>
    Applied = 0,
    /// <summary>Later matches were played or the next round decided: the match no longer affects the tournament.</summary>
    PostWorm = 1,
}

/// <summary>Until when a guest may still be linked to a player.</summary>
public record GuestLinkWindow(bool Open, DateTime? Until);

/// <summary>What linking a guest to a player would do.</summary>
public class GuestLinkPreview
{
    public GuestLinkMode Mode { get; set; }
    public GuestLinkAppendReason? AppendReason { get; set; }
    public int? RatingBefore { get; set; }
    public int? RatingAfter { get; set; }
    public int Games { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int? Placement { get; set; }
    public int PlayerRating { get; set; }
    public int PlayerGames { get; set; }
    public int? QualificationPoints { get; set; }
    public int QualificationTarget { get; set; }
}

/// <summary>A player a guest could be linked to.</summary>
public class GuestLinkCandidate
{
    public PlayerModel Player { get; set; } = null!;
    public bool SimilarName { get; set; }
    public bool CreatedAfterTournament { get; set; }
    public bool IsNew { get; set; }
    public bool InTournament { get; set; }
}
