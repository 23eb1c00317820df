using ALDENO.API.Idempotency;
using ALDENO.API.Models.Donations;
using ALDENO.API.Services;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using System.Net;

namespace ALDENO.API.Controllers;

/// <summary>
/// Public read-only visibility into donations. No auth required so the frontend
/// banner, donation page, and supporters list can render for everyone.
///
/// Methods discovery + event tracking are anonymous because the donation
/// page is public; <c>DisableRateLimiting</c> opts out of the global
/// per-IP bucket so a family browsing together doesn't trip the cap.
/// </summary>
[Route("donations")]
[ApiController]
[AllowAnonymous]
[DisableRateLimiting]
public class DonationsController : AldenoControllerBase
{
    private readonly IDonationService _donations;

    public DonationsController(IDonationService _donations) => this._donations = _donations;

    [HttpGet("current", Name = "GetCurrentDonationsAsync")]
    [ProducesResponseType(typeof(DonationMonthResponse), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.NoContent)]
    public async Task<IActionResult> GetCurrentDonationsAsync(CancellationToken cancellationToken = default)
    {
        var month = await _donations.GetCurrentAsync(cancellationToken);
        return month != null ? Ok(month) : NoContent();
    }

    [HttpGet("summary", Name = "GetDonationSummaryAsync")]
    [ProducesResponseType(typeof(DonationSummaryResponse), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.NoContent)]
    public async Task<IActionResult> GetDonationSummaryAsync(CancellationToken cancellationToken = default)
    {
        var summary = await _donations.GetSummaryAsync(cancellationToken);
        return summary != null ? Ok(summary) : NoContent();
    }

    /// <summary>
    /// Omitting year passes null through, and the service decides which months come back.
    /// </summary>
    [HttpGet("months", Name = "GetDonationMonthsAsync")]
    [ProducesResponseType(typeof(IReadOnlyList<DonationMonthResponse>), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.NoContent)]
    public async Task<IActionResult> GetDonationMonthsAsync([FromQuery] int? year = null, CancellationToken cancellationToken = default)
    {
        var months = await _donations.GetMonthsAsync(year, cancellationToken);
        return months != null ? Ok(months) : NoContent();
    }

    [HttpGet("years", Name = "GetDonationYearsAsync")]
    [ProducesResponseType(typeof(IReadOnlyList<DonationYearResponse>), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.NoContent)]
    public async Task<IActionResult> GetDonationYearsAsync(CancellationToken cancellationToken = default)
    {
        var years = await _donations.GetYearsAsync(cancellationToken);
        return years != null ? Ok(years) : NoContent();
    }

    [HttpGet("methods", Name = "GetDonationMethodsAsync")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    [ProducesResponseType(typeof(DonationMethodsResponse), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.NoContent)]
    public async Task<IActionResult> GetDonationMethodsAsync(CancellationToken cancellationToken = default)
    {
        // GetUserId is called on an anonymous endpoint, so the service must accept whatever value
        // it returns when there is no signed-in user.
        var methods = await _donations.GetMethodsAsync(GetUserId(), HttpContext.Connection.RemoteIpAddress, cancellationToken);
        return methods != null ? Ok(methods) : NoContent();
    }

    /// <summary>
    /// Append-only signal that the donation page was viewed or became visible.
    /// The body just names the event type. Idempotency key is
    /// skipped because each call is intentionally distinct (and pre-login users
    /// have no token to dedupe on anyway).
    /// </summary>
    [HttpPost("events", Name = "RecordDonationPageEventAsync")]
    [SkipIdempotency]
    [ProducesResponseType((int)HttpStatusCode.NoContent)]
    [ProducesResponseType((int)HttpStatusCode.BadRequest)]
    public async Task<IActionResult> RecordDonationPageEventAsync([FromBody] DonationPageEventRequest request, CancellationToken cancellationToken = default)
    {
        // Model binding accepts any integer for an enum, so an undefined value is turned away here
        // with 400 and never recorded.
        if (!Enum.IsDefined(request.Type.Value))
        {
            return Error(ErrorCode.DonationPageEventInvalid,
                detail: "Unknown event type.",
                status: (int)HttpStatusCode.BadRequest);
        }

        // Only the event type is stored; the call returns 204 with nothing to read back.
        await _donations.RecordPageEventAsync(request.Type.Value, cancellationToken);
        return NoContent();
    }
}
