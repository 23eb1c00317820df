using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

public class DashboardService(AldenoDbContext db, BotSettings botSettings) : IDashboardService
{
    /// <summary>Games against one opponent before he can be the favourite or the nemesis.</summary>
    public const int MinHeadToHeadGames = 3;

    private const int RecentGames = 3;
    private const int ActivityWeeks = 7;

    // One confirmed game from the hand's side.
    private record Played(HandModel Opponent, decimal MyScore, decimal OpponentScore, int Delta, int RatingAfter, DateTime Date)
    {
        public DashboardResult Result => MyScore > OpponentScore ? DashboardResult.Win : MyScore < OpponentScore ? DashboardResult.Loss : DashboardResult.Draw;
    }

    public async Task<DashboardData?> GetDashboardAsync(int playerId, HandType handType, bool excludeLadders, CancellationToken cancellationToken = default)
    {
        if (!await db.Players.AnyAsync(p => p.Id == playerId, cancellationToken))
        {
            return null;
        }
        var hand = await db.Hands.AsNoTracking().FirstOrDefaultAsync(h => h.PlayerId == playerId && h.HandType == handType, cancellationToken)
                   ?? new HandModel { PlayerId = playerId, HandType = handType };
        var games = (await db.Set<GameModel>().AsNoTracking()
                .Include(g => g.PlayerHand1).ThenInclude(h => h.Player).ThenInclude(p => p!.Images)
                .Include(g => g.PlayerHand2).ThenInclude(h => h.Player).ThenInclude(p => p!.Images)
                .Where(g => (g.PlayerHand1Id == hand.Id || g.PlayerHand2Id == hand.Id) && g.ConfirmDate != null && g.DiscardedById == null)
                .OrderBy(g => g.ConfirmDate).ThenBy(g => g.Id).AsSplitQuery().ToListAsync(cancellationToken))
            .Select(g => g.PlayerHand1Id == hand.Id
                ? new Played(g.PlayerHand2, g.Score1, g.Score2, g.RatingNotApplied1 ? 0 : g.RatingDelta1, g.StartRatingPlayer1 + (g.RatingNotApplied1 ? 0 : g.RatingDelta1), g.ConfirmDate!.Value)
                : new Played(g.PlayerHand1, g.Score2, g.Score1, g.RatingNotApplied2 ? 0 : g.RatingDelta2, g.StartRatingPlayer2 + (g.RatingNotApplied2 ? 0 : g.RatingDelta2), g.ConfirmDate!.Value))
            .ToList();

        var ranks = botSettings.RankRatingMap.OrderBy(r => r.Value).Select(r => new DashboardRank(r.Key, r.Value)).ToList();
        var peak = games.OrderByDescending(g => g.RatingAfter).ThenBy(g => g.Date).FirstOrDefault();
        var now = DateTime.UtcNow;
        var h2h = games.GroupBy(g => g.Opponent.Id).Where(g => g.Count() >= MinHeadToHeadGames)
            .Select(g => new { g.First().Opponent, Games = g.Count(), Wins = g.Count(x => x.Result == DashboardResult.Win), Losses = g.Count(x => x.Result == DashboardResult.Loss) })
            .ToList();
        var favorite = h2h.Where(o => o.Wins > o.Losses).OrderByDescending(o => (double)o.Wins / o.Games).ThenByDescending(o => o.Games).FirstOrDefault();
        var nemesis = h2h.Where(o => o.Losses > o.Wins).OrderByDescending(o => (double)o.Losses / o.Games).ThenByDescending(o => o.Games).FirstOrDefault();

        var nearest = await db.Set<TournamentModel>().AsNoTracking()
            .Where(t => t.Status != TournamentStatus.Finished && t.Status != TournamentStatus.Cancelled
                        && (!excludeLadders || t.TournamentType != TournamentType.Ladder)
                        && t.Participants.Any(p => p.PlayerId == playerId && p.HandType == handType && p.DeclinedAt == null
                                                   && p.LeftAt == null && p.RemovedAt == null))
            .OrderBy(t => t.StartDate == null).ThenBy(t => t.StartDate)
            .Include(t => t.Organizer).Include(t => t.Participants).Include(t => t.CoOrganizers)
            .AsSplitQuery().FirstOrDefaultAsync(cancellationToken);
        return new DashboardData
        {
            NearestTournament = nearest,
            Hand = hand,
            CurrentRank = ranks.LastOrDefault(r => r.Rating <= hand.Rating) ?? ranks.FirstOrDefault() ?? new DashboardRank(Rank.Newbie, 0),
            NextRank = ranks.FirstOrDefault(r => r.Rating > hand.Rating),
            Record = Math.Max(hand.Rating, peak?.RatingAfter ?? hand.Rating),
            RecordDate = peak is not null && peak.RatingAfter >= hand.Rating ? peak.Date : null,
            Periods = new Dictionary<DashboardPeriodKind, DashboardPeriod>
            {
                [DashboardPeriodKind.Week] = Period(games, hand.Rating, now.AddDays(-7)),
                [DashboardPeriodKind.Month] = Period(games, hand.Rating, now.AddDays(-30)),
                [DashboardPeriodKind.Year] = Period(games, hand.Rating, new DateTime(now.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc)),
            },
            Stats = Stats(games),
            Favorite = favorite is null ? null : new DashboardHeadToHead(favorite.Opponent, favorite.Wins, favorite.Losses),
            Nemesis = nemesis is null ? null : new DashboardHeadToHead(nemesis.Opponent, nemesis.Wins, nemesis.Losses),
            Recent = games.AsEnumerable().Reverse().Take(RecentGames)
                .Select(g => new DashboardRecentGame(g.Opponent, g.MyScore, g.OpponentScore, g.Result, g.Delta, g.Date)).ToList(),
            Activity = Activity(games, now.Date),
            Quips = new DashboardQuips
            {
                MostActiveWeekday = games.Count == 0 ? null
                    : games.GroupBy(g => g.Date.DayOfWeek).OrderByDescending(d => d.Count()).ThenBy(d => ((int)d.Key + 6) % 7).First().Key,
            },
        };
    }

    /// <summary>
    /// The change and games since the start; the series holds the rating at the start and after each game, scaled so that the
    /// start is 0 and the end 1 (from the lowest to the highest when the rating ends where it started).
    /// </summary>
    private static DashboardPeriod Period(List<Played> games, int current, DateTime from)
    {
        var inPeriod = games.Where(g => g.Date >= from).ToList();
        if (inPeriod.Count == 0)
        {
            return new DashboardPeriod(0, 0, []);
        }
        var delta = inPeriod.Sum(g => g.Delta);
        var points = inPeriod.Select(g => g.RatingAfter).Prepend(inPeriod[0].RatingAfter - inPeriod[0].Delta).ToList();
        var rose = points[^1] != points[0];
        double low = rose ? points[0] : points.Min(), high = rose ? points[^1] : points.Max();
        return new DashboardPeriod(delta, inPeriod.Count, points.Select(p => high == low ? 0 : (p - low) / (high - low)).ToList());
    }

    private static DashboardStats Stats(List<Played> games)
    {
        int run = 0, best = 0;
        foreach (var game in games)
        {
            run = game.Result switch
            {
                DashboardResult.Win => Math.Max(run, 0) + 1,
                DashboardResult.Loss => Math.Min(run, 0) - 1,
                _ => 0,
            };
            best = Math.Max(best, run);
        }
        var wins = games.Count(g => g.Result == DashboardResult.Win);
        return new DashboardStats
        {
            Games = games.Count, Wins = wins, Losses = games.Count(g => g.Result == DashboardResult.Loss),
            Draws = games.Count(g => g.Result == DashboardResult.Draw),
            Winrate = games.Count == 0 ? 0 : (int)Math.Round(100.0 * wins / games.Count), Streak = run, BestStreak = best,
        };
    }

    /// <summary>The last seven weeks, counted back from today.</summary>
    private static DashboardActivity Activity(List<Played> games, DateTime today)
    {
        var first = today.AddDays(1 - ActivityWeeks * 7);
        var dayGames = new int[ActivityWeeks * 7];
        var weekdays = new int[7];
        foreach (var game in games.Where(g => g.Date >= first && g.Date < today.AddDays(1)))
        {
            dayGames[(game.Date.Date - first).Days]++;
            weekdays[((int)game.Date.DayOfWeek + 6) % 7]++;
        }
        return new DashboardActivity
        {
            Days = weekdays, DayGames = dayGames, Total = dayGames.Sum(),
            ActiveWeeks = dayGames.Chunk(7).Count(week => week.Sum() > 0),
        };
    }
}
