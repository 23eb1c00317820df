/*
 * Serves monthly registration counts and player counts by country from stored snapshot rows. A
 * read loads the rows of one range and kind. When there are none, or they are older than
 * SnapshotLifetime, it recalculates every range and both kinds, replacing the whole snapshot table
 * in one transaction. Each range and kind holds keyed figure rows plus one total row with a null
 * key. A static semaphore lets only one recalculation run at a time within the process.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;
using ALDENO.Types.ApiResponses.Statistics;

namespace ALDENO.Services;

public class StatsService(AldenoDbContext db) : IStatsService
{
    /// <summary>How old a snapshot may be before a reading recalculates it.</summary>
    public static readonly TimeSpan SnapshotLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Static, so it is shared by every instance. Callers that find the snapshot stale at the same
    /// moment recalculate one after another.
    /// </summary>
    private static readonly SemaphoreSlim Recalculation = new(1, 1);

    public async Task<RegistrationStatsResponse?> GetRegistrationsAsync(StatsRange range, CancellationToken cancellationToken = default)
    {
        var (at, total, rows) = await ReadAsync(range, StatsSnapshotModel.Registrations, cancellationToken);
        // Keys are in "yyyy-MM" form, so ordering them as text gives chronological order.
        return total == 0 ? null : new RegistrationStatsResponse
        {
            Range = range, CalculatedAt = at, Total = total,
            Months = rows.OrderBy(r => r.Key).Select(r => new MonthCount(r.Key!, r.Count)).ToList(),
        };
    }

    public async Task<CountryStatsResponse?> GetCountriesAsync(StatsRange range, CancellationToken cancellationToken = default)
    {
        var (at, total, rows) = await ReadAsync(range, StatsSnapshotModel.Countries, cancellationToken);
        return total == 0 ? null : new CountryStatsResponse
        {
            Range = range, CalculatedAt = at, Total = total,
            Countries = rows.OrderByDescending(r => r.Count).ThenBy(r => r.Key).Select(r => new CountryCount(r.Key == "" ? null : r.Key, r.Count)).ToList(),
        };
    }

    public async Task<DateTime> RecalculateAsync(CancellationToken cancellationToken = default)
    {
        await Recalculation.WaitAsync(cancellationToken);
        try
        {
            var now = DateTime.UtcNow;
            var rows = new List<StatsSnapshotModel>();
            foreach (var range in Enum.GetValues<StatsRange>())
            {
                // All starts at DateTime.MinValue. Otherwise the range value is the number of
                // calendar months counted, the current one included: a value of 3 starts on the
                // first day of the month two months back.
                var from = range == StatsRange.All ? DateTime.MinValue : new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1 - (int)range);

                // Tournament guests are left out; players are grouped by the year and month of
                // CreatedAt.
                var months = await db.Players.Where(p => !p.IsTournamentGuest && p.CreatedAt >= from)
                    .GroupBy(p => new { p.CreatedAt.Year, p.CreatedAt.Month }).Select(g => new { g.Key.Year, g.Key.Month, Count = g.Count() })
                    .ToListAsync(cancellationToken);
                // Zero padding keeps the keys sortable as text.
                rows.AddRange(Figures(now, range, StatsSnapshotModel.Registrations, months.Select(m => ($"{m.Year:D4}-{m.Month:D2}", m.Count))));

                // Games without a confirm date fail the comparison and are left out, as are
                // discarded games.
                var games = db.Set<GameModel>().Where(g => g.ConfirmDate >= from && g.DiscardedById == null);
                // Union removes duplicates, so a player counts once whichever side they played on.
                var players = games.Select(g => g.PlayerHand1.PlayerId).Union(games.Select(g => g.PlayerHand2.PlayerId));
                var countries = await db.Players.Where(p => players.Contains(p.Id)).GroupBy(p => p.LiveCountryCode)
                    .Select(g => new { g.Key, Count = g.Count() }).ToListAsync(cancellationToken);
                // A null country code is stored under the key "".
                rows.AddRange(Figures(now, range, StatsSnapshotModel.Countries, countries.Select(c => (c.Key ?? "", c.Count))));
            }

            // The transaction runs inside the execution strategy so a retrying strategy can replay
            // the whole block. Clearing the tracker first drops rows added by a failed attempt
            // before they are added again.
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                db.ChangeTracker.Clear();
                await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
                // Old rows of every range and kind are deleted and the new ones inserted, and both
                // steps are committed together.
                await db.Set<StatsSnapshotModel>().ExecuteDeleteAsync(cancellationToken);
                db.AddRange(rows);
                await db.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            });
            // The inserted rows are no longer tracked once this returns.
            db.ChangeTracker.Clear();
            return now;
        }
        finally
        {
            Recalculation.Release();
        }
    }

    /// <summary>The snapshot's moment, total and figures of a range and kind; a missing or old snapshot is recalculated first.</summary>
    private async Task<(DateTime At, int Total, List<StatsSnapshotModel> Rows)> ReadAsync(StatsRange range, string kind, CancellationToken cancellationToken)
    {
        var rows = await Rows(range, kind).ToListAsync(cancellationToken);
        // Every row of one recalculation shares the same CalculatedAt, so the first row dates the
        // whole set.
        if (rows.Count == 0 || rows[0].CalculatedAt < DateTime.UtcNow - SnapshotLifetime)
        {
            await RecalculateAsync(cancellationToken);
            // After a recalculation the list cannot be empty, because Figures always adds a total
            // row, even with no figures.
            rows = await Rows(range, kind).ToListAsync(cancellationToken);
        }
        // The total is the single row with a null key; the other rows are the figures.
        return (rows[0].CalculatedAt, rows.Single(r => r.Key == null).Count, rows.Where(r => r.Key != null).ToList());
    }

    private IQueryable<StatsSnapshotModel> Rows(StatsRange range, string kind) =>
        db.Set<StatsSnapshotModel>().AsNoTracking().Where(s => s.Range == range && s.Kind == kind);

    private static IEnumerable<StatsSnapshotModel> Figures(DateTime at, StatsRange range, string kind, IEnumerable<(string Key, int Count)> figures)
    {
        // Materialised because the figures are enumerated twice, once for the rows and once for
        // the sum.
        var list = figures.ToList();
        // Example: figures (a, 3) and (b, 2) give rows a: 3, b: 2 and a null-key total of 5.
        return list.Select(f => new StatsSnapshotModel { CalculatedAt = at, Range = range, Kind = kind, Key = f.Key, Count = f.Count })
            .Append(new StatsSnapshotModel { CalculatedAt = at, Range = range, Kind = kind, Count = list.Sum(f => f.Count) });
    }
}
