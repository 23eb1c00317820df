using ALDENO.Types.ApiResponses.Statistics;

namespace ALDENO.Services.Abstractions;

/// <summary>Statistics across players, served from a snapshot that is recalculated when it is an hour old or on demand.</summary>
public interface IStatsService
{
    /// <summary>Null when nobody registered in the range.</summary>
    Task<RegistrationStatsResponse?> GetRegistrationsAsync(StatsRange range, CancellationToken cancellationToken = default);

    /// <summary>Null when nobody played in the range.</summary>
    Task<CountryStatsResponse?> GetCountriesAsync(StatsRange range, CancellationToken cancellationToken = default);

    /// <summary>Replaces the snapshot and returns its moment.</summary>
    Task<DateTime> RecalculateAsync(CancellationToken cancellationToken = default);
}
