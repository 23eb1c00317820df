using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Models.Donations;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.API.Services;

/// <summary>
/// Read side of donations; ledger reads may be cached, so writes must call InvalidateLedger.
/// </summary>
public interface IDonationService
{
    /// <summary>The current month's donations.</summary>
    Task<DonationMonthResponse> GetCurrentAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Lifetime summary plus the current month.</summary>
    Task<DonationSummaryResponse> GetSummaryAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Recorded months, optionally narrowed to one year.</summary>
    Task<IReadOnlyList<DonationMonthResponse>> GetMonthsAsync(
        int? year = null,
        CancellationToken cancellationToken = default);

    /// <summary>Every year holding recorded months.</summary>
    Task<IReadOnlyList<DonationYearResponse>> GetYearsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>Donation methods for the player and the client address.</summary>
    Task<DonationMethodsResponse> GetMethodsAsync(
        int playerId,
        IPAddress? clientAddress,
        CancellationToken cancellationToken = default);

    /// <summary>Records one donation page event.</summary>
    Task<bool> RecordPageEventAsync(
        DonationPageEvent pageEvent,
        CancellationToken cancellationToken = default);

    /// <summary>Drops the cached month/year ledger after a donation change.</summary>
    void InvalidateLedger();
}
