/*
 * Translates a venue service error into the three values an API error response needs: an error
 * code, a client-facing message and an HTTP status. The mapping is a single switch with no state,
 * so it can be called from anywhere and in any order. Missing things map to 404, the Forbidden
 * case maps to 403, malformed input maps to 400, and clashes with the current state of a venue,
 * claim or booking map to 409. Any value the switch does not list falls to the final arm and
 * becomes Unknown with status 500.
 */
using ALDENO.Types.ApiResponses;
using ALDENO.Venues;

namespace ALDENO.API.Models.Venues;

/// <summary>
/// Adding a new VenueServiceError only needs a new arm in Map; without one, the new value is
/// reported to clients as an unexpected 500.
/// </summary>
public static class VenueErrorMap
{
    /// <summary>
    /// Status numbers come from the ASP.NET Core StatusCodes constants; for example, InvalidWindow
    /// yields (VenueInvalidWindow, its message, 400). Codes are not one per error: ChatNotFound
    /// reports VenueNotFound, NoteNotFound reports VenueClaimNotFound with the claim message, and
    /// RepresentativeIsOwner reports VenueAlreadyOwned. A client that branches only on Code
    /// therefore sees each of these as the error whose code it shares.
    /// </summary>
    public static (ErrorCode Code, string Message, int StatusCode) Map(VenueServiceError error) => error switch
    {
        VenueServiceError.NotFound => (ErrorCode.VenueNotFound, "Venue not found.", StatusCodes.Status404NotFound),
        VenueServiceError.Forbidden => (ErrorCode.VenueForbidden, "You cannot manage this venue.", StatusCodes.Status403Forbidden),
        VenueServiceError.InvalidAddress => (ErrorCode.VenueInvalidAddress, "A venue needs a point or an address.", StatusCodes.Status400BadRequest),
        VenueServiceError.AlreadyOwned => (ErrorCode.VenueAlreadyOwned, "This venue already has an owner.", StatusCodes.Status409Conflict),
        VenueServiceError.ClaimAlreadyPending => (ErrorCode.VenueClaimAlreadyPending, "Your claim is already pending.", StatusCodes.Status409Conflict),
        VenueServiceError.BookingDisabled => (ErrorCode.VenueBookingDisabled, "Booking is not available for this venue.", StatusCodes.Status409Conflict),
        VenueServiceError.InvalidWindow => (ErrorCode.VenueInvalidWindow, "The requested time window is invalid.", StatusCodes.Status400BadRequest),
        VenueServiceError.NotEnoughTables => (ErrorCode.VenueNotEnoughTables, "Not enough free tables across the whole window.", StatusCodes.Status409Conflict),
        VenueServiceError.InsufficientFunds => (ErrorCode.VenueInsufficientFunds, "Your venue balance is too low for this booking.", StatusCodes.Status409Conflict),
        VenueServiceError.BookingNotFound => (ErrorCode.VenueBookingNotFound, "Booking not found.", StatusCodes.Status404NotFound),
        VenueServiceError.BadBookingState => (ErrorCode.VenueBadBookingState, "The booking is not in a state that allows this action.", StatusCodes.Status409Conflict),
        VenueServiceError.InvalidReservedRemainder => (ErrorCode.VenueInvalidReservedRemainder, "Reserved remainder must be 0..tablesCount-1.", StatusCodes.Status400BadRequest),
        VenueServiceError.AnnouncementNotFound => (ErrorCode.VenueAnnouncementNotFound, "Announcement not found.", StatusCodes.Status404NotFound),
        VenueServiceError.BlockNotFound => (ErrorCode.VenueBlockNotFound, "Block not found.", StatusCodes.Status404NotFound),
        VenueServiceError.ChatNotFound => (ErrorCode.VenueNotFound, "Chat not found.", StatusCodes.Status404NotFound),
        VenueServiceError.InvalidAmount => (ErrorCode.VenueInvalidAmount, "Amount must be positive.", StatusCodes.Status400BadRequest),
        VenueServiceError.ClaimNotFound => (ErrorCode.VenueClaimNotFound, "Venue claim not found.", StatusCodes.Status404NotFound),
        VenueServiceError.NoteNotFound => (ErrorCode.VenueClaimNotFound, "Venue claim not found.", StatusCodes.Status404NotFound),
        VenueServiceError.ClaimAlreadyResolved => (ErrorCode.VenueClaimAlreadyResolved, "This claim was already resolved.", StatusCodes.Status409Conflict),
        VenueServiceError.ClaimReasonRequired => (ErrorCode.VenueClaimReasonRequired, "A reason code is required to reject a claim.", StatusCodes.Status400BadRequest),
        VenueServiceError.ClaimInvalidReason => (ErrorCode.VenueClaimInvalidReason, "The reason code is not valid for this claim.", StatusCodes.Status400BadRequest),
        VenueServiceError.ClaimMessageRequired => (ErrorCode.VenueInvalidAmount, "A message to the claimant is required for the 'other' reason.", StatusCodes.Status400BadRequest),
        VenueServiceError.RepresentativeRequestNotOwner => (
            ErrorCode.VenueRepresentativeRequestNotOwner, "This representative request is decided by the venue's owner.",
            StatusCodes.Status409Conflict),
        VenueServiceError.RepresentativeAlreadyExists => (
            ErrorCode.VenueRepresentativeAlreadyExists, "This player is already a representative of the venue.",
            StatusCodes.Status409Conflict),
        VenueServiceError.RepresentativeNotFound => (ErrorCode.VenueRepresentativeNotFound, "This player is not a representative of the venue.", StatusCodes.Status404NotFound),
        VenueServiceError.RepresentativeIsOwner => (
            ErrorCode.VenueAlreadyOwned, "The venue's owner cannot be added as a representative.",
            StatusCodes.Status409Conflict),
        VenueServiceError.PlayerNotFound => (ErrorCode.PlayerNotFound, "Player not found.", StatusCodes.Status404NotFound),
        _ => (ErrorCode.Unknown, "Unexpected venue error.", StatusCodes.Status500InternalServerError)
    };
}
