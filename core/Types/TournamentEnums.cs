namespace ALDENO.Types;

// The other names of a state are read as that state; the first name of a value is the one written to JSON.

/// <summary>Where a tournament stands: a draft, published (registration), running, over or cancelled.</summary>
public enum TournamentStatus
{
    Draft = 0,
    Ready = 1,
    InProgress = 2,
    Open = InProgress,
    Finished = 3,
    Ended = Finished,
    Completed = Finished,
    Cancelled = 4,
}

public enum TournamentType
{
    RoundRobin = 0,
    Swiss = 1,
    SingleElimination = 2,
    Ladder = 3,
}

/// <summary>Open: players sign up themselves; Closed: the organizer builds the roster.</summary>
public enum TournamentAccess
{
    Open = 0,
    Closed = 1,
}

/// <summary>A stage of a tournament's format.</summary>
public enum TournamentStage
{
    Groups = 0,
    Swiss = 1,
    Playoff = 2,
    FinalGroup = 3,
}

/// <summary>Who enters the results: the organizer, or the players themselves (the opponent confirms).</summary>
public enum ResultInputMode
{
    Organizer = 0,
    Players = 1,
}

/// <summary>A tournament match: waiting, called to a table, being played, its score awaiting the opponent, or done.</summary>
public enum TournamentMatchStatus
{
    Scheduled = 0,
    Called = 1,
    Confirmed = Called,
    Playing = 2,
    ResultPendingConfirmation = 3,
    AwaitingConfirmation = ResultPendingConfirmation,
    Completed = 4,
}

/// <summary>The part of the draw a match belongs to.</summary>
public enum BracketKind
{
    Group = 0,
    Swiss = 1,
    Playoff = 2,
    ThirdPlace = 3,
    FinalGroup = 4,
}

/// <summary>Which parts of the format may still change.</summary>
public enum FormatEditScope
{
    Full = 0,
    StagesAhead = 1,
    None = 2,
}

public enum HandSide
{
    Right = 0,
    Left = 1,
}

public enum LadderSeatingMode
{
    Straight = 0,
    Serpentine = 1,
}

public enum LadderRegMode
{
    Open = 0,
    Locked = 1,
    SelfOnly = 2,
    Off = 3,
}

public enum LadderGameStatus
{
    Recorded = 0,
    Pending = Recorded,
    Confirmed = 1,
    AutoConfirmed = 2,
    Rejected = 3,
    Void = 4,
}

public enum LadderRejectReason
{
    WrongScore = 0,
    NotPlayed = 1,
    Other = 2,
}

public enum GuestLinkRequestStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Withdrawn = 3,
}

/// <summary>How a guest's results join the player's: re-rated onto the player, or appended without recalculation.</summary>
public enum GuestLinkMode
{
    Recalculate = 0,
    Append = 1,
}

public enum GuestLinkVia
{
    Organizer = 0,
    Request = 1,
}

public enum GuestLinkAppendReason
{
    PlayerHasLaterGames = 0,
    TournamentTooOld = 1,
}

/// <summary>Whether a participant's RTTF birth year may be shown.</summary>
public static class RttfPrivacy
{
    /// <summary>The birth year of a minor is hidden from everyone but privileged viewers.</summary>
    public static bool ShouldHideBornYear(int? bornYear, int currentYear, bool privilegedViewer) =>
        !privilegedViewer && bornYear is int year && currentYear - year < 18;
}
