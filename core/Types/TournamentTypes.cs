namespace ALDENO.Types;

// Stand-in until issue 10 (tournaments) brings its tournament types; only what the venue's tournament list needs.

public enum TournamentStatus
{
    Draft,
    Open,
    InProgress,
    Completed,
    Cancelled,
}

public enum TournamentType
{
    Swiss,
    Ladder,
}
