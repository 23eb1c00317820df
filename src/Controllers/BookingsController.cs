/*
 * Exposes the caller's bookings across all venues and four state changes on a single booking:
 * cancel, confirm, decline and complete. Every action forwards to IVenueService. The state changes
 * send the booking id, GetUserId() and IsAdmin(), and get back a result with Ok, Bookings and
 * Error. On Ok they return the result's Bookings mapped with VenueBookingResponse.From; otherwise
 * result.Error goes to MapError.
 */
namespace ALDENO.API.Controllers;

using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Venues;

using ALDENO.Venues;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

[Route("bookings")]
[ApiController]
[Authorize]
public class BookingsController : AldenoControllerBase
{
    private readonly IVenueService _venueService;

    public BookingsController(IVenueService _venueService) => this._venueService = _venueService;

    /// <summary>
    /// The literal "mine" segment makes this GET bookings/mine; it cannot collide with the
    /// {bookingId} routes because those use DELETE and POST.
    /// </summary>
    [HttpGet("mine", Name = "GetMyBookingsAllVenues")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), (int)HttpStatusCode.OK)]
    public async Task<List<VenueBookingResponse>> GetMyBookingsAllVenues(CancellationToken cancellationToken = default)
    {
        var bookings = await _venueService.GetPlayerBookingsAllVenuesAsync(GetUserId(), cancellationToken);

        // Listing maps with FromWithVenue, while every state-change action below maps with From.
        return bookings.Select(VenueBookingResponse.FromWithVenue).ToList();
    }

    [HttpDelete("{bookingId}", Name = "CancelBooking")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.Forbidden)]
    [ProducesResponseType((int)HttpStatusCode.NotFound)]
    [ProducesResponseType((int)HttpStatusCode.Conflict)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<List<VenueBookingResponse>>> CancelBooking(int bookingId,
        CancellationToken cancellationToken = default)
    {
        // The controller runs no ownership or role check of its own; it only forwards the caller
        // id and admin flag, so any Forbidden, NotFound or Conflict outcome has to come from the
        // service's Error through MapError.
        var result = await _venueService.CancelBookingAsync(bookingId, GetUserId(), IsAdmin(), cancellationToken);

        // The conditional compiles because both branches convert to the declared
        // ActionResult<List<VenueBookingResponse>>, with the list wrapped as a 200 body. The body
        // is the whole Bookings collection from the result, not only the booking that was changed.
        return result.Ok ? result.Bookings.Select(VenueBookingResponse.From).ToList() : MapError(result.Error);
    }

    [HttpPost("{bookingId}/confirm", Name = "ConfirmBooking")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.Forbidden)]
    [ProducesResponseType((int)HttpStatusCode.NotFound)]
    [ProducesResponseType((int)HttpStatusCode.Conflict)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<List<VenueBookingResponse>>> ConfirmBooking(int bookingId,
        CancellationToken cancellationToken = default)
    {
        // Same pattern as cancel: the service decides whether the booking can be confirmed, and
        // the controller only turns the result into a response.
        var result = await _venueService.ConfirmBookingAsync(bookingId, GetUserId(), IsAdmin(), cancellationToken);

        return result.Ok ? result.Bookings.Select(VenueBookingResponse.From).ToList() : MapError(result.Error);
    }

    [HttpPost("{bookingId}/decline", Name = "DeclineBooking")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.Forbidden)]
    [ProducesResponseType((int)HttpStatusCode.NotFound)]
    [ProducesResponseType((int)HttpStatusCode.Conflict)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<List<VenueBookingResponse>>> DeclineBooking(int bookingId,
        CancellationToken cancellationToken = default)
    {
        // Decline follows the same flow, with the same caller id and admin flag sent to the
        // service.
        var result = await _venueService.DeclineBookingAsync(bookingId, GetUserId(), IsAdmin(), cancellationToken);

        return result.Ok ? result.Bookings.Select(VenueBookingResponse.From).ToList() : MapError(result.Error);
    }

    [HttpPost("{bookingId}/complete", Name = "CompleteBooking")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.Forbidden)]
    [ProducesResponseType((int)HttpStatusCode.NotFound)]
    [ProducesResponseType((int)HttpStatusCode.Conflict)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<List<VenueBookingResponse>>> CompleteBooking(int bookingId,
        CancellationToken cancellationToken = default)
    {
        // Complete is the last of the four state changes; any change to the error mapping applies
        // to all of them alike.
        var result = await _venueService.CompleteBookingAsync(bookingId, GetUserId(), IsAdmin(), cancellationToken);

        return result.Ok ? result.Bookings.Select(VenueBookingResponse.From).ToList() : MapError(result.Error);
    }
}
