using ALDENO.Services.Abstractions;
using ALDENO.Types.ApiResponses.Statistics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ALDENO.API.Controllers;

/// <summary>
/// Cross-person statistics.
/// </summary>
[Route("admin/stats")]
[ApiController]
[Authorize(Policy = "StatsAccess")]
public class AdminStatsController(IStatsService _statsService) : AldenoControllerBase
{
  /// <summary>How many joined per month — the chart's line.</summary>
  /// <returns>The registration statistics of the range; <c>204</c> when there are none.</returns>
  /// <response code="200">Returned.</response>
  /// <response code="204">No statistics for the range.</response>
  /// <response code="403">The caller does not satisfy the <c>StatsAccess</c> policy.</response>
  [HttpGet("registrations", Name = nameof(GetRegistrationStatsAsync))]
  [ProducesResponseType(typeof(RegistrationStatsResponse), StatusCodes.Status200OK)]
  [ProducesResponseType(StatusCodes.Status204NoContent)]
  [ProducesResponseType(StatusCodes.Status403Forbidden)]
  public async Task<IActionResult> GetRegistrationStatsAsync(
    [FromQuery] string? range = null,
    CancellationToken cancellationToken = default)
  {
    // A missing or unparsed range is handed to ParseRange as is; a null result from the service
    // becomes 204 rather than an empty 200 body.
    var stats = await _statsService.GetRegistrationsAsync(range.ParseRange(), cancellationToken);
    return stats is null ? NoContent() : Ok(stats);
  }

  /// <summary>Countries by participants in the range.</summary>
  /// <returns>The country statistics of the range; <c>204</c> when there are none.</returns>
  /// <response code="200">Returned.</response>
  /// <response code="204">No statistics for the range.</response>
  /// <response code="403">The caller does not satisfy the <c>StatsAccess</c> policy.</response>
  [HttpGet("countries", Name = nameof(GetCountryStatsAsync))]
  [ProducesResponseType(typeof(CountryStatsResponse), StatusCodes.Status200OK)]
  [ProducesResponseType(StatusCodes.Status204NoContent)]
  [ProducesResponseType(StatusCodes.Status403Forbidden)]
  public async Task<IActionResult> GetCountryStatsAsync(
    [FromQuery] string? range = null,
    CancellationToken cancellationToken = default)
  {
    // Same pattern as registrations: no statistics for the range gives 204 No Content.
    var stats = await _statsService.GetCountriesAsync(range.ParseRange(), cancellationToken);
    return stats is null ? NoContent() : Ok(stats);
  }

  /// <summary>Forces an immediate recalculation.</summary>
  /// <returns>The moment of the refreshed snapshot.</returns>
  /// <response code="200">Recalculated.</response>
  /// <response code="403">Admin only.</response>
  [HttpPost("recalculate", Name = nameof(RecalculateStatsAsync))]
  [Authorize(Roles = "Admin")]
  [ProducesResponseType(typeof(DateTime), StatusCodes.Status200OK)]
  [ProducesResponseType(StatusCodes.Status403Forbidden)]
  public async Task<IActionResult> RecalculateStatsAsync(CancellationToken cancellationToken = default)
  {
    // This action needs the Admin role on top of the class's StatsAccess policy, so both must
    // pass; the returned value is the moment of the new snapshot.
    var calculatedAt = await _statsService.RecalculateAsync(cancellationToken);
    return Ok(calculatedAt);
  }
}
