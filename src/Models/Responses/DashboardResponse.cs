using ALDENO.API.Models.Tournaments;
using ALDENO.Services;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Models.Responses;

/// <summary>The Dashboard tab — data for the current player: his rating in the selected hand, the trend across periods,
/// the overall progress over the whole history, performance, trails, head-to-head, recent games, activity (<c>GET /api/v1/me/dashboard?handType=Left|Right</c>).</summary>
public class DashboardResponse
{
    /// <summary>His rating: current, rank, record.</summary>
    public DashboardRatingResponse Rating { get; set; }

    /// <summary>The trend for the last 7 and 30 days and this calendar year.</summary>
    public DashboardPeriodsResponse Periods { get; set; }

    /// <summary>Performance.</summary>
    public DashboardStatsResponse Stats { get; set; }

    /// <summary>Favorite and nemesis.</summary>
    public DashboardHeadToHeadResponse HeadToHead { get; set; }

    /// <summary>The latest 3 applied games, newest first.</summary>
    public IReadOnlyList<DashboardRecentGameResponse> Recent { get; set; }

    /// <summary>Activity for the 7 weeks.</summary>
    public DashboardActivityResponse Activity { get; set; }

    /// <summary>The nearest future tournament (not finished) to the hand's tab; null — no tournaments.</summary>
    public TournamentListItem? Tournament { get; set; }

    /// <summary>Achievements over the full game history; an empty collection.</summary>
    public IReadOnlyList<object> Achievements { get; set; } = [];

    /// <summary>Soft hints for the Dashboard (the favorite weekday over the whole history).</summary>
    public DashboardQuipsResponse Quips { get; set; }

    /// <summary>Factory: the service DTOs → the API ones (the UI needs no derived quantities — it just substitutes the numbers).</summary>
    public DashboardResponse(DashboardData data)
    {
        // Each card is built from its own service DTO; the constructors copy values and derive
        // nothing.
        Rating = new DashboardRatingResponse(data);
        Periods = new DashboardPeriodsResponse(data.Periods);
        Stats = new DashboardStatsResponse(data.Stats);
        HeadToHead = new DashboardHeadToHeadResponse(data.Favorite, data.Nemesis);
        // The order of the service list is kept, so newest-first must already hold in data.Recent.
        Recent = data.Recent.Select(g => new DashboardRecentGameResponse(g)).ToList();
        Activity = new DashboardActivityResponse(data.Activity);
        // The 0 and 500 are passed as given to TournamentListItem.From.
        Tournament = data.NearestTournament is null ? null : TournamentListItem.From(data.NearestTournament, 0, 500);
        Quips = new DashboardQuipsResponse(data.Quips);
    }
}

/// <summary>Soft hints for the Dashboard — italic one-liners next to the matching cards.</summary>
public class DashboardQuipsResponse
{
    /// <summary>The weekday with the largest game total across all time for the hand (null — no games at all yet); the Dashboard adds a quip
    /// to the activity card ("your favorite weekday"); a tie resolves to the earliest weekday.</summary>
    public DayOfWeek? MostActiveWeekday { get; set; }

    /// <summary>
    /// Null passes through when the hand has no games.
    /// </summary>
    public DashboardQuipsResponse(DashboardQuips quips) => MostActiveWeekday = quips.MostActiveWeekday;
}

/// <summary>The rating card data.</summary>
public class DashboardRatingResponse
{
    /// <summary>Current — the raw Elo. The UI substitutes <see cref="Games" /> where the rating is not yet established.</summary>
    public int Current { get; set; }

    /// <summary>The hand.</summary>
    public HandType HandType { get; set; }

    /// <summary>Whether the rating is established (games ≥ 15).</summary>
    public bool IsRated { get; set; }

    /// <summary>Qualification points (0–15), while the rating is not established; any extra points promote on the next game.
    /// 0 — the rating is established, or it is the initial placement (no games yet).</summary>
    public int QualificationPoints { get; set; }

    /// <summary>The requirement for establishing (currently 15) — so as not to drag the server constant into the UI.</summary>
    public int QualificationTarget { get; set; }

    /// <summary>The number of games in the hand (the qualification bar is drawn by it).</summary>
    public int Games { get; set; }

    /// <summary>The current rank and the start of its range.</summary>
    public DashboardRankResponse CurrentRank { get; set; }

    /// <summary>The next rank and the start of its range; null — the top rank is already won.</summary>
    public DashboardRankResponse? NextRank { get; set; }

    /// <summary>The peak rating (but at least the current one).</summary>
    public int Record { get; set; }

    /// <summary>When the peak was set; null — the rating simply has not changed for a long time.</summary>
    public DateTime? RecordDate { get; set; }

    /// <summary>Factory: the current rating and rank, the raw Elo and the qualification points come from the line itself.</summary>
    public DashboardRatingResponse(DashboardData data)
    {
        Current = data.Hand.Rating;
        HandType = data.Hand.HandType;
        IsRated = data.Hand.IsRated;
        QualificationPoints = data.Hand.QualificationPoints;
        // Read from server configuration, so the UI gets the target instead of hard-coding it.
        QualificationTarget = ALDENO.Configuration.AldenoConfiguration.EloQualificationPoints;
        Games = data.Hand.Games;
        CurrentRank = new DashboardRankResponse(data.CurrentRank);
        NextRank = data.NextRank is null ? null : new DashboardRankResponse(data.NextRank);
        Record = data.Record;
        RecordDate = data.RecordDate;
    }
}

/// <summary>A rank and the start of its rating range.</summary>
public class DashboardRankResponse
{
    /// <summary>The rank.</summary>
    public Rank Rank { get; set; }

    /// <summary>The start of the rating range.</summary>
    public int Rating { get; set; }

    /// <summary>Factory: from the service rank line.</summary>
    public DashboardRankResponse(DashboardRank rank)
    {
        Rank = rank.Rank;
        Rating = rank.Rating;
    }
}

/// <summary>The trends across all three periods.</summary>
public class DashboardPeriodsResponse
{
    /// <summary>The last 7 days.</summary>
    public DashboardPeriodResponse Week { get; set; }

    /// <summary>The last 30 days.</summary>
    public DashboardPeriodResponse Month { get; set; }

    /// <summary>This calendar year.</summary>
    public DashboardPeriodResponse Year { get; set; }

    /// <summary>Factory: from the service dictionary by period.</summary>
    public DashboardPeriodsResponse(IReadOnlyDictionary<DashboardPeriodKind, DashboardPeriod> periods)
    {
        // The indexer throws KeyNotFoundException if the service leaves any of the three periods
        // out of the dictionary.
        Week = new DashboardPeriodResponse(periods[DashboardPeriodKind.Week]);
        Month = new DashboardPeriodResponse(periods[DashboardPeriodKind.Month]);
        Year = new DashboardPeriodResponse(periods[DashboardPeriodKind.Year]);
    }
}

/// <summary>The trend for one period.</summary>
public class DashboardPeriodResponse
{
    /// <summary>The change over the period. It can be zero — the UI substitutes a relative scale
    /// for the curve while the magnitude of the change is expressed by the figure Δ.</summary>
    public int Delta { get; set; }

    /// <summary>The number of games in the period.</summary>
    public int Games { get; set; }

    /// <summary>The normalized rise curve: the first dot = 0, the last = 1, in between — the relative position on the period.</summary>
    public IReadOnlyList<double> Series { get; set; }

    /// <summary>Factory: from the service line.</summary>
    public DashboardPeriodResponse(DashboardPeriod period)
    {
        Delta = period.Delta;
        Games = period.Games;
        // The service list is shared, not copied.
        Series = period.Series;
    }
}

/// <summary>The performance card.</summary>
public class DashboardStatsResponse
{
    /// <summary>The number of games.</summary>
    public int Games { get; set; }

    /// <summary>Wins.</summary>
    public int Wins { get; set; }

    /// <summary>Losses.</summary>
    public int Losses { get; set; }

    /// <summary>The number of draws; extremely rare.</summary>
    public int Draws { get; set; }

    /// <summary>The win rate in %.</summary>
    public int Winrate { get; set; }

    /// <summary>The current streak: the positive — the streak of wins, the negative — losses.</summary>
    public int Streak { get; set; }

    /// <summary>The longest-ever streak.</summary>
    public int BestStreak { get; set; }

    /// <summary>Factory: from the service line.</summary>
    public DashboardStatsResponse(DashboardStats stats)
    {
        Games = stats.Games;
        Wins = stats.Wins;
        Losses = stats.Losses;
        Draws = stats.Draws;
        Winrate = stats.Winrate;
        // Signed: +3 means three wins in a row, -2 means two losses in a row.
        Streak = stats.Streak;
        BestStreak = stats.BestStreak;
    }
}

/// <summary>The head-to-head card.</summary>
public class DashboardHeadToHeadResponse
{
    /// <summary>The one you beat most often — by the ratio of victories; null — the minimum game count has not been reached.</summary>
    public DashboardH2HEntryResponse? Favorite { get; set; }

    /// <summary>The one you most often lose to — by the ratio of defeats; null — the minimum game count has not been reached.</summary>
    public DashboardH2HEntryResponse? Nemesis { get; set; }

    /// <summary>Factory: from the service lists.</summary>
    public DashboardHeadToHeadResponse(DashboardHeadToHead? favorite, DashboardHeadToHead? nemesis)
    {
        // Each side is null on its own when its minimum game count is not reached.
        Favorite = favorite is null ? null : new DashboardH2HEntryResponse(favorite);
        Nemesis = nemesis is null ? null : new DashboardH2HEntryResponse(nemesis);
    }
}

/// <summary>A line of the head-to-head card.</summary>
public class DashboardH2HEntryResponse
{
    /// <summary>The opponent.</summary>
    public Hand Opponent { get; set; }

    /// <summary>Wins.</summary>
    public int Wins { get; set; }

    /// <summary>Losses.</summary>
    public int Losses { get; set; }

    /// <summary>Factory: from the service line with the full profile.</summary>
    public DashboardH2HEntryResponse(DashboardHeadToHead h2h)
    {
        // The opponent is shown as a Hand, that is one hand's line in the ranking, not the whole
        // player.
        Opponent = new Hand(h2h.Opponent);
        Wins = h2h.Wins;
        Losses = h2h.Losses;
    }
}

/// <summary>Latest game.</summary>
public class DashboardRecentGameResponse
{
    /// <summary>The opponent.</summary>
    public Hand Opponent { get; set; }

    /// <summary>My score.</summary>
    public decimal MyScore { get; set; }

    /// <summary>The opponent's score.</summary>
    public decimal OpponentScore { get; set; }

    /// <summary>The outcome from my side.</summary>
    public DashboardResult Result { get; set; }

    /// <summary>The change of my rating.</summary>
    public int MyDelta { get; set; }

    /// <summary>The date.</summary>
    public DateTime Date { get; set; }

    /// <summary>Factory: from the service line with the full profile.</summary>
    public DashboardRecentGameResponse(DashboardRecentGame game)
    {
        Opponent = new Hand(game.Opponent);
        MyScore = game.MyScore;
        OpponentScore = game.OpponentScore;
        Result = game.Result;
        MyDelta = game.MyDelta;
        Date = game.Date;
    }
}

/// <summary>Activity.</summary>
public class DashboardActivityResponse
{
    /// <summary>Games per weekday — the index 0 is Monday, six is Sunday.</summary>
    public IReadOnlyList<int> Days { get; set; }

    /// <summary>Games per day of the trailing window — the index 0 is the oldest day, the last one is today.</summary>
    public IReadOnlyList<int> DayGames { get; set; }

    /// <summary>The total for the period.</summary>
    public int Total { get; set; }

    /// <summary>On how many weeks out of the last seven there was at least one game.</summary>
    public int ActiveWeeks { get; set; }

    /// <summary>Factory: from the service line.</summary>
    public DashboardActivityResponse(DashboardActivity activity)
    {
        // Both lists are taken as given; the service decides their lengths and day order.
        Days = activity.Days;
        DayGames = activity.DayGames;
        Total = activity.Total;
        ActiveWeeks = activity.ActiveWeeks;
    }
}
