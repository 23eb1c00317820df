using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Models.Donations;

namespace ALDENO.API.Services;

/// <summary>Why an admin donation operation was refused.</summary>
public enum DonationAdminError
{
    /// <summary>Amount is out of range.</summary>
    InvalidAmount,

    /// <summary>The month is not the current one.</summary>
    MonthNotCurrent,

    /// <summary>Year, month or donation id was not found.</summary>
    NotFound
}

/// <summary>Admin side of donations.</summary>
public interface IDonationAdminService
{
    /// <summary>
    /// Month-level admin view; year and month identify the ledger entry.
    /// </summary>
    Task<DonationAdminMonthResponse?> GetMonthAsync(
        int year,
        int month,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refusals such as a bad amount, a month other than the current one, or an unknown month come
    /// back as a DonationAdminError result instead of an exception.
    /// </summary>
    Task<DonationAdminResult<DonationItemAddedResponse>> AddDonationAsync(
        int year,
        int month,
        decimal amount,
        int adminId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deleting needs both the month and the donation id, and reports NotFound when either is
    /// unknown; the result carries the updated total.
    /// </summary>
    Task<DonationAdminResult<DonationTotalResponse>> DeleteDonationAsync(
        int year,
        int month,
        int id,
        int adminId,
        CancellationToken cancellationToken = default);

    /// <summary>Donation page stats for a date range, bucketed by day or
    /// by month.</summary>
    Task<IReadOnlyList<DonationPageStatResponse>> GetPageStatsAsync(
        DonationStatsBucket bucket,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default);
}
