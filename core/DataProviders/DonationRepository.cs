/*
 * Reads and writes donations, fixed-expense months and donation page events through the injected
 * context, and takes every new timestamp from the injected TimeProvider in UTC. The private
 * Donations query is the shared filter for listing, monthly totals and deleting. It drops
 * soft-deleted rows and keeps ReceivedAt inside a half-open range, so callers pass an exclusive
 * upper bound. Deleting only stamps DeletedAt and DeletedById, after which the row drops out of
 * every query built on that filter.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders;

public class DonationRepository(AldenoDbContext db, TimeProvider timeProvider) : IDonationRepository
{
    /// <summary>
    /// Half-open range: passing the first instant of one month and the first instant of the next
    /// covers exactly that month, and a donation received exactly at the upper bound belongs to the
    /// next range.
    /// </summary>
    private IQueryable<DonationModel> Donations(DateTime fromUtc, DateTime toUtcExclusive) =>
        db.Set<DonationModel>().Where(d => d.DeletedAt == null && d.ReceivedAt >= fromUtc && d.ReceivedAt < toUtcExclusive);

    /// <summary>
    /// Ordering by Id after ReceivedAt gives donations with equal timestamps a stable order.
    /// </summary>
    public async Task<IReadOnlyList<DonationModel>> GetDonationsAsync(DateTime fromUtc, DateTime toUtcExclusive,
        CancellationToken cancellationToken = default) =>
        await Donations(fromUtc, toUtcExclusive).Include(d => d.CreatedBy).AsNoTracking()
            .OrderBy(d => d.ReceivedAt).ThenBy(d => d.Id).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<DonationFixedMonthModel>> GetFixedMonthsAsync(CancellationToken cancellationToken = default) =>
        await db.Set<DonationFixedMonthModel>().AsNoTracking().OrderBy(m => m.Year).ThenBy(m => m.Month).ToListAsync(cancellationToken);

    public async Task<DonationModel> AddDonationAsync(decimal amount, int adminId, CancellationToken cancellationToken = default)
    {
        // ReceivedAt is the current UTC time rather than a value from the caller.
        var donation = new DonationModel { Amount = amount, CreatedById = adminId, ReceivedAt = timeProvider.GetUtcNow().UtcDateTime };
        db.Add(donation);
        await db.SaveChangesAsync(cancellationToken);
        // Loads CreatedBy after saving, so the returned donation carries its creator just as those
        // from GetDonationsAsync do.
        await db.Entry(donation).Reference(d => d.CreatedBy).LoadAsync(cancellationToken);
        return donation;
    }

    public async Task<bool> DeleteDonationAsync(int id, DateTime fromUtc, DateTime toUtcExclusive, int adminId,
        CancellationToken cancellationToken = default)
    {
        var now = timeProvider.GetUtcNow().UtcDateTime;
        // Because the update goes through the same filter, an id outside the range or already
        // deleted changes zero rows and yields false; the result is true only when exactly one row
        // changed.
        return await Donations(fromUtc, toUtcExclusive).Where(d => d.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.DeletedAt, now).SetProperty(d => d.DeletedById, adminId), cancellationToken) == 1;
    }

    public async Task<IEnumerable<DonationPageStat>> GetPageStatsAsync(DateTime fromUtc, DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        // The upper bound is the day after toUtc's date, so the whole last day is included: a
        // toUtc at 10:00 still counts events up to midnight. fromUtc is likewise cut back to its
        // date.
        var to = toUtc.Date.AddDays(1);
        // Groups by the calendar day of CreatedAt, so days without events produce no entry rather
        // than a zero row.
        return await db.Set<DonationPageEventModel>().Where(e => e.CreatedAt >= fromUtc.Date && e.CreatedAt < to)
            .GroupBy(e => e.CreatedAt.Date)
            .Select(g => new DonationPageStat
            {
                Date = g.Key,
                Views = g.Sum(e => e.Type == DonationPageEvent.View ? 1 : 0),
                Clicks = g.Sum(e => e.Type == DonationPageEvent.Click ? 1 : 0),
            })
            .OrderBy(s => s.Date).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Groups by year and month of ReceivedAt; months without donations are missing from the list,
    /// not returned as zero.
    /// </summary>
    public async Task<IEnumerable<DonationMonthTotal>> GetMonthlyDonationsAsync(DateTime fromUtc, DateTime toUtcExclusive,
        CancellationToken cancellationToken = default) =>
        await Donations(fromUtc, toUtcExclusive)
            .GroupBy(d => new { d.ReceivedAt.Year, d.ReceivedAt.Month })
            .Select(g => new DonationMonthTotal { Year = g.Key.Year, Month = g.Key.Month, Amount = g.Sum(d => d.Amount) })
            .OrderBy(m => m.Year).ThenBy(m => m.Month).ToListAsync(cancellationToken);

    public async Task AddPageEventAsync(DonationPageEvent pageEvent, CancellationToken cancellationToken = default)
    {
        db.Add(new DonationPageEventModel { Type = pageEvent, CreatedAt = timeProvider.GetUtcNow().UtcDateTime });
        await db.SaveChangesAsync(cancellationToken);
    }
}
