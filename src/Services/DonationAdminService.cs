/*
 * Handles admin work on the donation ledger: reading a month's donations, total and expenses;
 * adding and deleting donations in the current UTC month only; and reporting page views and clicks
 * by day or by month. The current month is taken from the injected TimeProvider and truncated to
 * its first day in UTC. After each successful repository write, InvalidateLedger is called on
 * IDonationService, and then the month total is recomputed. Expected failures are returned as
 * DonationAdminError values, which convert implicitly into DonationAdminResult, instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using ALDENO.API.Configuration;
using ALDENO.API.Models.Donations;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;

namespace ALDENO.API.Services;

/// <summary>
/// A result holds either a Value or an Error. The implicit conversion lets methods write `return
/// DonationAdminError.X;`, which leaves Value null.
/// </summary>
public sealed record DonationAdminResult<T>(T? Value, DonationAdminError? Error = null) where T : class
{
    public static implicit operator DonationAdminResult<T>(DonationAdminError error) => new(null, error);
}

public sealed class DonationAdminService(
    IDonationRepository _repository,
    IDonationService _donations,
    IOptions<DonationOptions> _options,
    TimeProvider _timeProvider) : IDonationAdminService
{
    /// <summary>
    /// This is the inclusive upper bound that AddDonationAsync checks.
    /// </summary>
    internal const decimal MaxAmount = 99999.99m;

    public async Task<DonationAdminMonthResponse?> GetMonthAsync(int year, int month, CancellationToken cancellationToken = default)
    {
        // The DateTime constructor throws ArgumentOutOfRangeException for a month outside 1–12 or
        // a year outside its range.
        var start = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        // Only months after the current one return null. The current month and every earlier month
        // are served.
        if (start > CurrentMonthStart())
            return null;

        // The bounds are the first instant of the requested month and the first instant of the
        // next month.
        var items = await _repository.GetDonationsAsync(start, start.AddMonths(1), cancellationToken);

        return new DonationAdminMonthResponse
        {
            Year = year,
            Month = month,
            Total = items.Sum(d => d.Amount),
            Expenses = await GetExpensesAsync(start, cancellationToken),
            Items = items.Select(ToResponse).ToList()
        };
    }

    // FixedMonths rows carry their own figure. Otherwise the current month and months after the first fixed month
    // fall back to the configured MonthlyExpenses; earlier months count as zero.
    private async Task<decimal> GetExpensesAsync(DateTime start, CancellationToken cancellationToken)
    {
        var fixedMonths = await _repository.GetFixedMonthsAsync(cancellationToken);

        var fixedMonth = fixedMonths.FirstOrDefault(m => m.Year == start.Year && m.Month == start.Month);
        if (fixedMonth != null)
            return fixedMonth.Expenses;

        // The first row in the repository's list marks the start of the fallback interval.
        DateTime? intervalStart = fixedMonths.Count > 0
            ? new DateTime(fixedMonths[0].Year, fixedMonths[0].Month, 1, 0, 0, 0, DateTimeKind.Utc)
            : null;

        // With no fixed rows, intervalStart is null and the lifted comparison `start > null` is
        // false, so every month except the current one gets zero. A month after the first fixed
        // month, or the current month itself, gets MonthlyExpenses. The first fixed month itself
        // gets its own row figure earlier.
        return start != CurrentMonthStart() && !(start > intervalStart)
            ? decimal.Zero
            : _options.Value.MonthlyExpenses;
    }

    public async Task<DonationAdminResult<DonationItemAddedResponse>> AddDonationAsync(int year, int month, decimal amount,
        int adminId, CancellationToken cancellationToken = default)
    {
        // Two-decimal amounts within (0, 99999.99].
        if (amount <= 0 || amount > MaxAmount || decimal.Round(amount, 2) != amount)
            return DonationAdminError.InvalidAmount;

        // IsCurrent also outputs the month start, which is reused for the total below.
        if (!IsCurrent(year, month, out var start))
            return DonationAdminError.MonthNotCurrent;

        // The repository call takes no date, so the check above is the only thing tying the
        // donation to year and month.
        var donation = await _repository.AddDonationAsync(amount, adminId, cancellationToken);

        // The ledger is invalidated only after the write succeeds, and before the total is read
        // back.
        _donations.InvalidateLedger();

        return new DonationAdminResult<DonationItemAddedResponse>(new DonationItemAddedResponse
        {
            Item = ToResponse(donation),
            Total = await GetTotalAsync(start, cancellationToken)
        });
    }

    public async Task<DonationAdminResult<DonationTotalResponse>> DeleteDonationAsync(int year, int month, int id, int adminId,
        CancellationToken cancellationToken = default)
    {
        if (!IsCurrent(year, month, out var start))
            return DonationAdminError.MonthNotCurrent;

        // The current month's bounds are passed along with the id, and a false result is reported
        // as NotFound. Because of the early return, a failed delete leaves the ledger cache
        // untouched.
        var deleted = await _repository.DeleteDonationAsync(id, start, start.AddMonths(1), adminId, cancellationToken);

        if (!deleted)
            return DonationAdminError.NotFound;

        _donations.InvalidateLedger();

        return new DonationAdminResult<DonationTotalResponse>(new DonationTotalResponse { Total = await GetTotalAsync(start, cancellationToken) });
    }

    public async Task<IReadOnlyList<DonationPageStatResponse>> GetPageStatsAsync(DonationStatsBucket bucket, DateOnly from, DateOnly to,
        CancellationToken cancellationToken = default)
    {
        // Both dates are converted to UTC midnight before the query.
        var rows = await _repository.GetPageStatsAsync(
            from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), to.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), cancellationToken);

        var days = rows.Select(d => new DonationPageStatResponse { Date = DateOnly.FromDateTime(d.Date), Views = d.Views, Clicks = d.Clicks });

        // Month bucketing groups the days by the first of their month and sums them. For example,
        // two days in one month with 10 and 5 views become a single row dated the 1st with 15
        // views.
        if (bucket == DonationStatsBucket.Month)
            days = days.GroupBy(d => new DateOnly(d.Date.Year, d.Date.Month, 1))
                .Select(g => new DonationPageStatResponse { Date = g.Key, Views = g.Sum(d => d.Views), Clicks = g.Sum(d => d.Clicks) });

        return days.ToList();
    }

    private async Task<decimal> GetTotalAsync(DateTime start, CancellationToken cancellationToken)
    {
        var months = await _repository.GetMonthlyDonationsAsync(start, start.AddMonths(1), cancellationToken);
        return months.Sum(d => d.Amount);
    }

    // Mutations are current-month only.
    private bool IsCurrent(int year, int month, out DateTime start)
    {
        start = CurrentMonthStart();
        return start.Year == year && start.Month == month;
    }

    private DateTime CurrentMonthStart()
    {
        // The UTC date is taken so that the month boundary does not depend on the server's time
        // zone.
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        return new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// The admin name falls back from the display name to the Telegram username and then to an
    /// empty string. CreatedBy stays null when the donation has no creator.
    /// </summary>
    private static DonationItemResponse ToResponse(DonationModel donation) => new()
    {
        Id = donation.Id,
        Amount = donation.Amount,
        CreatedAt = donation.ReceivedAt,
        CreatedBy = donation.CreatedBy != null
            ? new DonationAdminResponse { Id = donation.CreatedBy.Id, Name = donation.CreatedBy.GetDisplayName() ?? donation.CreatedBy.TelegramUsername ?? string.Empty }
            : null
    };
}
