using ALDENO.DataProviders.Models;

namespace ALDENO.Services;

/// <summary>The dashboard of one hand of a player.</summary>
public class DashboardData
{
    public HandModel Hand { get; set; } = null!;
    public DashboardRank CurrentRank { get; set; } = null!;
    /// <summary>Null when the top rank is won.</summary>
    public DashboardRank? NextRank { get; set; }
    /// <summary>The peak rating, at least the current one.</summary>
    public int Record { get; set; }
    /// <summary>When the peak was reached; null without games.</summary>
    public DateTime? RecordDate { get; set; }
    /// <summary>All three periods.</summary>
    public IReadOnlyDictionary<DashboardPeriodKind, DashboardPeriod> Periods { get; set; } = new Dictionary<DashboardPeriodKind, DashboardPeriod>();
    public DashboardStats Stats { get; set; } = new();
    public DashboardHeadToHead? Favorite { get; set; }
    public DashboardHeadToHead? Nemesis { get; set; }
    /// <summary>The latest games, newest first.</summary>
    public IEnumerable<DashboardRecentGame> Recent { get; set; } = [];
    public DashboardActivity Activity { get; set; } = new();
    public DashboardQuips Quips { get; set; } = new();
    /// <summary>The player's nearest tournament that is not finished, played with this hand.</summary>
    public TournamentModel? NearestTournament { get; set; }
}

/// <summary>A rank and the rating its range starts at.</summary>
public record DashboardRank(Rank Rank, int Rating);

public enum DashboardPeriodKind
{
    Week,
    Month,
    Year,
}

/// <summary>The rating change and games of a period; the series runs from 0 at its start to 1 at its end.</summary>
public record DashboardPeriod(int Delta, int Games, IReadOnlyList<double> Series);

public class DashboardStats
{
    public int Games { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    /// <summary>Wins of the games, in per cent.</summary>
    public int Winrate { get; set; }
    /// <summary>The current run: wins counted up, losses down.</summary>
    public int Streak { get; set; }
    /// <summary>The longest run of wins.</summary>
    public int BestStreak { get; set; }
}

public record DashboardHeadToHead(HandModel Opponent, int Wins, int Losses);

public enum DashboardResult
{
    Win,
    Loss,
    Draw,
}

public record DashboardRecentGame(HandModel Opponent, decimal MyScore, decimal OpponentScore, DashboardResult Result, int MyDelta, DateTime Date);

public class DashboardActivity
{
    /// <summary>Games of the last seven weeks per weekday, Monday first.</summary>
    public IReadOnlyList<int> Days { get; set; } = [];
    /// <summary>Games per day of the last seven weeks, the oldest day first and today last.</summary>
    public IReadOnlyList<int> DayGames { get; set; } = [];
    public int Total { get; set; }
    /// <summary>Of the last seven weeks, those with a game.</summary>
    public int ActiveWeeks { get; set; }
}

public class DashboardQuips
{
    /// <summary>The weekday of the most games of all time, the earliest of equals; null without games.</summary>
    public DayOfWeek? MostActiveWeekday { get; set; }
}
