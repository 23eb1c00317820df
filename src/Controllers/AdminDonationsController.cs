using ALDENO.API.Models.Donations;
using ALDENO.API.Services;
using ALDENO.Types.ApiResponses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace ALDENO.API.Controllers;

/// <summary>
/// Admin-only donation endpoints (site admin role).
/// </summary>
[Route("admin/donations")]
[ApiController]
[Authorize(Roles = "Admin")]
public class AdminDonationsController(IDonationAdminService _admin) : AldenoControllerBase
{
  /// <summary>Per-period totals for the donations admin page.</summary>
  /// <returns>One entry per <paramref name="bucket"/>.</returns>
  /// <response code="200">Returned.</response>
  /// <response code="400">Invalid range (<c>19</c>).</response>
  [HttpGet("stats", Name = nameof(GetDonationPageStatsAsync))]
  [ProducesResponseType(typeof(IReadOnlyList<DonationPageStatResponse>), StatusCodes.Status200OK)]
  [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
  [ProducesResponseType(StatusCodes.Status403Forbidden)]
  public async Task<IActionResult> GetDonationPageStatsAsync(
    [FromQuery][BindRequired] DateOnly from,
    [FromQuery][BindRequired] DateOnly to,
    [FromQuery] DonationStatsBucket bucket = DonationStatsBucket.Day,
    CancellationToken cancellationToken = default)
  {
    // Equal dates are allowed, so a range of one day is valid; only a reversed range is rejected
    // before the service is called.
    if (from > to)
    {
      return Error(ErrorCode.VALIDATION_ERROR, "'from' must not be after 'to'.");
    }

    // The bucket defaults to Day when the query omits it; from and to are bound as required, so a
    // missing one fails model binding before this line.
    var stats = await _admin.GetPageStatsAsync(bucket, from, to, cancellationToken);
    return Ok(stats);
  }

  /// <summary>The months tabs: the donations and the progress of one month (running month computed).</summary>
  /// <returns>The month.</returns>
  /// <response code="200">Returned.</response>
  /// <response code="400">Invalid month (<c>19</c>) or one after the running one.</response>
  [HttpGet("{year:int}/{month:int}", Name = nameof(GetDonationMonthAsync))]
  [ProducesResponseType(typeof(DonationAdminMonthResponse), StatusCodes.Status200OK)]
  [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
  [ProducesResponseType(StatusCodes.Status403Forbidden)]
  public async Task<IActionResult> GetDonationMonthAsync(
    int year,
    int month,
    CancellationToken cancellationToken = default)
  {
    // The route constraints only guarantee integers, so the year and month range is checked here
    // before any date is built from them.
    if (!IsMonth(year, month))
    {
      return InvalidMonth();
    }

    var page = await _admin.GetMonthAsync(year, month, cancellationToken);
    // A null page means the service refused a month later than the running one; an earlier month
    // still returns its page.
    return page is null ? Error(ErrorCode.VALIDATION_ERROR, "The month is after the running one.") : Ok(page);
  }

  /// <summary>Enters a donation for the running month.</summary>
  /// <returns>The created payment and the new totals.</returns>
  /// <response code="200">Entered.</response>
  /// <response code="400">Invalid payment or month (<c>19</c>).</response>
  /// <response code="409">The month is not the running one (<c>116</c>).</response>
  [HttpPost("{year:int}/{month:int}/items", Name = nameof(AddDonationAsync))]
  [ProducesResponseType(typeof(DonationItemAddedResponse), StatusCodes.Status200OK)]
  [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
  [ProducesResponseType(StatusCodes.Status403Forbidden)]
  [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status409Conflict)]
  public async Task<IActionResult> AddDonationAsync(
    int year,
    int month,
    [FromBody] DonationItemRequest request,
    CancellationToken cancellationToken = default)
  {
    // The month is checked here, but whether it is the running one is left to the service, which
    // reports that as a 409 rather than a 400.
    if (!IsMonth(year, month))
    {
      return InvalidMonth();
    }

    // The acting admin's id goes with the amount, so the service can tie the entered payment to
    // the admin who entered it.
    var result = await _admin.AddDonationAsync(
      year, month, request.Amount, GetUserId(), cancellationToken);
    // Only a non-null error produces an error response; otherwise the value carries the created
    // payment and the new totals.
    return result.Error is null ? Ok(result.Value) : ToError(result.Error.Value);
  }

  /// <summary>Deletes a payment of the running month.</summary>
  /// <returns>The running month with the new totals.</returns>
  /// <response code="200">Deleted.</response>
  /// <response code="400">Invalid month (<c>19</c>).</response>
  /// <response code="404">Not in that month (<c>117</c>).</response>
  /// <response code="409">The month is not the running one (<c>116</c>).</response>
  [HttpDelete("{year:int}/{month:int}/items/{id:int}", Name = nameof(DeleteDonationAsync))]
  [ProducesResponseType(typeof(DonationTotalResponse), StatusCodes.Status200OK)]
  [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
  [ProducesResponseType(StatusCodes.Status403Forbidden)]
  [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
  [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status409Conflict)]
  public async Task<IActionResult> DeleteDonationAsync(
    int year,
    int month,
    int id,
    CancellationToken cancellationToken = default)
  {
    if (!IsMonth(year, month))
    {
      return InvalidMonth();
    }

    // A payment id is only deleted within the given month; an id from another month ends as not
    // found rather than being deleted.
    var result = await _admin.DeleteDonationAsync(year, month, id, GetUserId(), cancellationToken);
    return result.Error is null ? Ok(result.Value) : ToError(result.Error.Value);
  }

  /// <summary>
  /// The year bounds match the message in InvalidMonth; changing one without the other makes the
  /// error text misleading.
  /// </summary>
  private static bool IsMonth(int year, int month)
    => year is >= 2000 and <= 9999 && month is >= 1 and <= 12;

  private ObjectResult InvalidMonth() => Error(ErrorCode.VALIDATION_ERROR, "Year must be 2000–9999 and month 1–12.");

  /// <summary>
  /// Any error not matched above, including values added to the enum later, falls to the 404
  /// branch, so a new error kind needs its own arm.
  /// </summary>
  private ObjectResult ToError(DonationAdminError error) => error switch
  {
    DonationAdminError.InvalidAmount => Error(
      ErrorCode.VALIDATION_ERROR,
      $"Amount must be more than 0 and at most {99999.99m}, in whole cents.",
      StatusCodes.Status400BadRequest),
    DonationAdminError.MonthNotCurrent => Error(
      ErrorCode.DONATION_MONTH_NOT_CURRENT,
      $"Payments are entered and deleted only in the running month.",
      StatusCodes.Status409Conflict),
    _ => Error(
      ErrorCode.DONATION_NOT_FOUND,
      "No such payment in the month.",
      StatusCodes.Status404NotFound)
  };
}
