/*
 * Every read of the figures goes through GetMonthFiguresAsync, which fills one memory-cache entry
 * from the repository on a miss. No expiry is set on that entry, so it stays until
 * InvalidateLedger or the cache removes it. The summary, month and year results are sums or
 * filters over the month list it builds. GetMethodsAsync filters the configured methods by a
 * country taken from the player's profile or from the client address.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using ALDENO.API.Configuration;
using ALDENO.API.Models.Donations;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.IpGeo;

namespace ALDENO.API.Services;

/// <summary>
/// The public donation figures, built from a cached ledger of the monthly donation sums and the fixed months. A month's
/// expenses follow the admin page: its fixed figure, else MonthlyExpenses for the running month and the months after the
/// first fixed month, else zero. The months run from the oldest record to the running month.
/// </summary>
public class DonationService(
    IDonationRepository _repository,
    AldenoDbContext _db,
    IIpGeoLocator _ipGeoLocator,
    IMemoryCache _cache,
    IOptions<DonationOptions> _options,
    TimeProvider _timeProvider) : IDonationService
{
    private const string LedgerKey = "donations:ledger";

    private sealed record Ledger(IReadOnlyList<DonationMonthTotal> Months, IReadOnlyList<DonationFixedMonthModel> FixedMonths);

    /// <summary>
    /// The list always ends with the running month and is never empty, because the loop starts at
    /// or before that month.
    /// </summary>
    public async Task<DonationMonthResponse> GetCurrentAsync(CancellationToken cancellationToken = default) =>
        (await GetMonthFiguresAsync(cancellationToken)).Months[^1];

    public async Task<DonationSummaryResponse> GetSummaryAsync(CancellationToken cancellationToken = default)
    {
        var (months, first) = await GetMonthFiguresAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // With no donation or fixed-month record, FirstMonth is null. Month is the running month
        // alone, and Year covers the calendar year of now.
        return new DonationSummaryResponse
        {
            FirstMonth = first is null ? null! : new DonationYearMonth { Year = first.Value.Year, Month = first.Value.Month },
            Now = new DonationToday { Year = now.Year, Month = now.Month, Day = now.Day, DaysInMonth = DateTime.DaysInMonth(now.Year, now.Month) },
            Month = Sum(months.TakeLast(1)),
            Year = Sum(months.Where(m => m.Year == now.Year)),
            AllTime = Sum(months)
        };
    }

    public async Task<IReadOnlyList<DonationMonthResponse>> GetMonthsAsync(int? year = null, CancellationToken cancellationToken = default)
    {
        var months = (await GetMonthFiguresAsync(cancellationToken)).Months;
        return year is null ? months : months.Where(m => m.Year == year).ToList();
    }

    public async Task<IReadOnlyList<DonationYearResponse>> GetYearsAsync(CancellationToken cancellationToken = default) =>
        (await GetMonthFiguresAsync(cancellationToken)).Months.GroupBy(m => m.Year)
            .Select(g => new DonationYearResponse { Year = g.Key, Donations = g.Sum(m => m.Donations), Expenses = g.Sum(m => m.Expenses) })
            .ToList();

    public async Task<DonationMethodsResponse> GetMethodsAsync(int playerId, IPAddress? clientAddress, CancellationToken cancellationToken = default)
    {
        // A signed-in player's profile country wins; without one the client address decides.
        var country = playerId > 0
            ? await _db.Players.Where(p => p.Id == playerId).Select(p => p.LiveCountryCode).FirstOrDefaultAsync(cancellationToken)
            : null;
        country = string.IsNullOrWhiteSpace(country) ? _ipGeoLocator.Locate(clientAddress)?.CountryCode : country.ToUpperInvariant();

        // An empty Countries list shows the method anywhere, even when no country is known, while
        // a non-empty list needs a known country that it contains. ExceptCountries applies only
        // when a country is known: with Countries [] and ExceptCountries [RU], the method shows
        // for DE and for no country, but not for RU.
        return new DonationMethodsResponse
        {
            Country = country,
            Methods = _options.Value.Methods
                .Where(m => (m.Countries.Count == 0 || country != null && m.Countries.Contains(country))
                    && (country == null || !m.ExceptCountries.Contains(country)))
                .Select(m => new DonationMethodResponse { Id = m.Id, Kind = m.Kind, Url = m.Url, Phone = m.Phone, Bank = m.Bank, Card = m.Card, Holder = m.Holder })
                .ToList()
        };
    }

    public async Task<bool> RecordPageEventAsync(DonationPageEvent pageEvent, CancellationToken cancellationToken = default)
    {
        await _repository.AddPageEventAsync(pageEvent, cancellationToken);
        // Always returns true, because a repository failure surfaces as an exception rather than
        // as false.
        return true;
    }

    /// <summary>
    /// The cached ledger has no expiry, so changes to donations or fixed months are not picked up
    /// by time alone.
    /// </summary>
    public void InvalidateLedger() => _cache.Remove(LedgerKey);

    private static DonationTotals Sum(IEnumerable<DonationMonthResponse> months)
    {
        var list = months.ToList();
        return new DonationTotals { Donations = list.Sum(m => m.Donations), Expenses = list.Sum(m => m.Expenses) };
    }

    /// <summary>Every month from the oldest record (or the running month when there is none) to the running month, oldest first.</summary>
    private async Task<(List<DonationMonthResponse> Months, (int Year, int Month)? First)> GetMonthFiguresAsync(CancellationToken cancellationToken)
    {
        var ledger = await _cache.GetOrCreateAsync(LedgerKey, async _ => new Ledger(
            (await _repository.GetMonthlyDonationsAsync(new DateTime(2000, 1, 1), DateTime.MaxValue.Date, cancellationToken)).ToList(),
            await _repository.GetFixedMonthsAsync(cancellationToken)));

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // Months become the integer Year*12 + Month-1 so they can be compared and stepped through.
        // For example, March 2024 is 24290, and 24290/12 and 24290%12+1 give back 2024 and 3.
        var current = now.Year * 12 + now.Month - 1;
        // With no fixed month, firstFixed is null, so the lifted index > firstFixed is false and
        // only the running month gets MonthlyExpenses.
        int? firstFixed = ledger!.FixedMonths.Count > 0 ? ledger.FixedMonths.Min(m => m.Year * 12 + m.Month - 1) : null;
        var records = ledger.Months.Select(m => m.Year * 12 + m.Month - 1).Concat(ledger.FixedMonths.Select(m => m.Year * 12 + m.Month - 1)).ToList();
        // Fixed months count as records, so a fixed month before any donation moves the start
        // back.
        int? first = records.Count > 0 ? records.Min() : null;

        var months = new List<DonationMonthResponse>();
        // Math.Min keeps the start at or before the running month when the oldest record lies in
        // the future. Months after the running month are never listed.
        for (var index = Math.Min(first ?? current, current); index <= current; index++)
        {
            int year = index / 12, month = index % 12 + 1;
            var fixedMonth = ledger.FixedMonths.FirstOrDefault(m => m.Year == year && m.Month == month);
            // Example: one fixed month in March 2024, the running month June 2024, and the oldest
            // donation in January 2024. January and February get zero, March gets its fixed
            // figure, and April to June get MonthlyExpenses. Donations adds up every total
            // recorded for the month.
            months.Add(new DonationMonthResponse
            {
                Year = year,
                Month = month,
                Donations = ledger.Months.Where(m => m.Year == year && m.Month == month).Sum(m => m.Amount),
                Expenses = fixedMonth?.Expenses
                    ?? (index == current || index > firstFixed ? _options.Value.MonthlyExpenses : decimal.Zero)
            });
        }
        return (months, first is null ? null : (first.Value / 12, first.Value % 12 + 1));
    }
}
