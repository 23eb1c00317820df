using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>What happened on the donation page.</summary>
public enum DonationPageEvent
{
    /// <summary>The page was viewed or became visible.</summary>
    View = 0,
    /// <summary>A donation method was opened.</summary>
    Click = 1,
}

public interface IDonationRepository
{
    /// <summary>The donations received in [fromUtc, toUtcExclusive), oldest first, with the admin who entered them.</summary>
    Task<IReadOnlyList<DonationModel>> GetDonationsAsync(DateTime fromUtc, DateTime toUtcExclusive, CancellationToken cancellationToken = default);

    /// <summary>Every fixed month, earliest first.</summary>
    Task<IReadOnlyList<DonationFixedMonthModel>> GetFixedMonthsAsync(CancellationToken cancellationToken = default);

    /// <summary>Stores a donation received now, entered by the admin.</summary>
    Task<DonationModel> AddDonationAsync(decimal amount, int adminId, CancellationToken cancellationToken = default);

    /// <summary>Deletes the donation when it was received in [fromUtc, toUtcExclusive); false when there is none.</summary>
    Task<bool> DeleteDonationAsync(int id, DateTime fromUtc, DateTime toUtcExclusive, int adminId, CancellationToken cancellationToken = default);

    /// <summary>Views and clicks per day, from the day of fromUtc to the day of toUtc inclusive; days without events are left out.</summary>
    Task<IEnumerable<DonationPageStat>> GetPageStatsAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default);

    /// <summary>The donation sums per month in [fromUtc, toUtcExclusive), months without donations left out.</summary>
    Task<IEnumerable<DonationMonthTotal>> GetMonthlyDonationsAsync(DateTime fromUtc, DateTime toUtcExclusive, CancellationToken cancellationToken = default);

    Task AddPageEventAsync(DonationPageEvent pageEvent, CancellationToken cancellationToken = default);
}
