using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Guest linking for tournaments.
    ///
    /// Requester side: preview the guest, search link candidates, and ask
    /// the organizer to link. Organizer side (or a platform admin): reject
    /// requests, and link a guest to a real user.
    /// </summary>
    [Route("tournaments/{tournamentId}")]
    [ApiController]
    [Authorize]
    public class TournamentGuestLinkController: AldenoControllerBase
    {
        private readonly ITournamentService _tournamentService;
        private readonly TimeProvider _timeProvider;

        /// <summary>
        /// Used when the query omits limit; the value is passed through unchanged, so any bounds on
        /// it are enforced by the service.
        /// </summary>
        private const int DefaultCandidates = 30;

        public TournamentGuestLinkController(ITournamentService _tournamentService, TimeProvider _timeProvider)
        {
            this._tournamentService = _tournamentService;
            this._timeProvider = _timeProvider;
        }

        /// <summary>
        /// Preview of the guest for the viewer, optionally for a given player.
        /// </summary>
        [HttpGet("participants/{participantId}/link-preview", Name = "GetGuestLinkPreview")]
        [ProducesResponseType(typeof(GuestLinkPreviewResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> GetGuestLinkPreview(
            int tournamentId, int participantId, [FromQuery] int? playerId, CancellationToken cancellationToken = default)
        {
            // playerId is optional; null asks for a preview without a specific player.
            var (preview, error) = await _tournamentService.GetGuestLinkPreviewAsync(
                tournamentId, participantId, playerId, GetUserId(), IsAdmin(), cancellationToken);
            if (error is not null)
            {
                return GuestLinkError(error.Value, tournamentId);
            }

            // preview is assumed non-null whenever the service reports no error.
            return Ok(GuestLinkPreviewResponse.From(preview!));
        }

        /// <summary>
        /// Search for users to link a guest to. Returns at most
        /// <paramref name="limit"/> matches.
        /// </summary>
        [HttpGet("participants/{participantId}/link-candidates", Name = "GetGuestLinkCandidates")]
        [ProducesResponseType(typeof(List<GuestLinkCandidateResponse>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> GetGuestLinkCandidates(
            int tournamentId, int participantId, [FromQuery] string q, [FromQuery] int limit = DefaultCandidates,
            CancellationToken cancellationToken = default)
        {
            // q is bound from the query string and forwarded as received, with no check on whether
            // it is present or empty.
            var (candidates, error) = await _tournamentService.GetGuestLinkCandidatesAsync(
                tournamentId, participantId, q, limit, GetUserId(), IsAdmin(), cancellationToken);
            if (error is not null)
            {
                return GuestLinkError(error.Value, tournamentId);
            }

            // candidates is non-null whenever error is null; an empty match list returns 200 with
            // [].
            return Ok(candidates!.Select(GuestLinkCandidateResponse.From).ToList());
        }

        /// <summary>
        /// Ask the organizer to link the guest.
        /// </summary>
        [HttpPost("participants/{participantId}/link-requests", Name = "RequestGuestLink")]
        [ProducesResponseType(typeof(GuestLinkRequestResponse), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> RequestGuestLink(
            int tournamentId, int participantId, CancellationToken cancellationToken = default)
        {
            // No admin flag is passed, so a request is always made as the calling user, even for
            // an admin.
            var (request, error) = await _tournamentService.RequestGuestLinkAsync(
                tournamentId, participantId, GetUserId(), cancellationToken);
            if (error is not null)
            {
                return GuestLinkError(error.Value, tournamentId);
            }

            // Returns 201 with the created request as the body but sets no Location header.
            return StatusCode(201, GuestLinkRequestResponse.From(request!));
        }

        /// <summary>
        /// Withdraw a link request.
        /// </summary>
        [HttpDelete("link-requests/{requestId}", Name = "WithdrawGuestLinkRequest")]
        [ProducesResponseType(204)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(409)]
        public async Task<IActionResult> WithdrawGuestLinkRequest(
            int tournamentId, int requestId, CancellationToken cancellationToken = default)
        {
            // Withdrawing also passes no admin flag, unlike rejecting, which does.
            var error = await _tournamentService.WithdrawGuestLinkRequestAsync(
                tournamentId, requestId, GetUserId(), cancellationToken);
            if (error is not null)
            {
                return GuestLinkError(error.Value, tournamentId);
            }

            return NoContent();
        }

        /// <summary>
        /// Reject a link request (organizer or admin).
        /// </summary>
        [HttpPost("link-requests/{requestId}/reject", Name = "RejectGuestLinkRequest")]
        [ProducesResponseType(204)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(409)]
        public async Task<IActionResult> RejectGuestLinkRequest(
            int tournamentId, int requestId, CancellationToken cancellationToken = default)
        {
            var error = await _tournamentService.RejectGuestLinkRequestAsync(
                tournamentId, requestId, GetUserId(), IsAdmin(), cancellationToken);
            if (error is not null)
            {
                return GuestLinkError(error.Value, tournamentId);
            }

            return NoContent();
        }

        /// <summary>
        /// Link the guest to a real user, optionally deciding a link request.
        /// Organizer or admin.
        /// </summary>
        [HttpPost("participants/{participantId}/link", Name = "LinkGuest")]
        [ProducesResponseType(typeof(ParticipantResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(409)]
        public async Task<IActionResult> LinkGuest(
            int tournamentId, int participantId, [FromBody] LinkGuestRequest request,
            CancellationToken cancellationToken = default)
        {
            // Read once so the same id reaches both the service call and the response mapping.
            int requesterId = GetUserId();
            var (participant, error) = await _tournamentService.LinkGuestAsync(
                tournamentId, participantId, request.PlayerId, request.RequestId, requesterId, IsAdmin(), cancellationToken);
            if (error is not null)
            {
                // Only this endpoint passes linking: true, so a guest that is too old, not
                // linkable or already a participant yields 409 here and 400 everywhere else.
                return GuestLinkError(error.Value, tournamentId, linking: true);
            }

            // includeRttfPii and includeContactPhone are passed as true because the service returns no error only
            // when the caller is the organizer or an admin. The current UTC year from the injected
            // TimeProvider keeps the response testable.
            return Ok(ParticipantResponse.From(participant!, includeRttfPii: true, _timeProvider.GetUtcNow().Year, requesterId, IsAdmin(), includeContactPhone: true));
        }

        /// <summary>
        /// Maps the service's guest-linking errors onto the API's error codes
        /// and status codes. While linking, a guest that cannot be linked is
        /// a 409; otherwise it is a 400.
        /// </summary>
        private IActionResult GuestLinkError(TournamentServiceError error, int tournamentId, bool linking = false) => error switch
        {
            TournamentServiceError.TournamentNotFound => Error(
                ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.NotTournamentCreator => Error(
                ErrorCode.LinkGuestNotOrganizer, "Only the tournament organizer links guests.", 403),
            TournamentServiceError.TournamentGuestTooOld => Error(
                ErrorCode.LinkGuestTournamentTooOld,
                "The guest can no longer be linked: the tournament finished over 7 days ago or was cancelled.",
                NotLinkableStatus(linking)),
            TournamentServiceError.LinkGuestNotLinkable => Error(
                ErrorCode.LinkGuestNotLinkable,
                "The participant is not an active guest of this tournament, or was already linked.",
                NotLinkableStatus(linking)),
            TournamentServiceError.LinkGuestAlreadyParticipant => Error(
                ErrorCode.LinkGuestAlreadyParticipant,
                "The player takes part in this tournament under their own profile.", NotLinkableStatus(linking)),
            TournamentServiceError.LinkGuestDuplicateRequest => Error(
                ErrorCode.LinkGuestDuplicateRequest, "You already have a pending link request in this tournament.", 400),
            TournamentServiceError.LinkGuestRequestDeclined => Error(
                ErrorCode.LinkGuestRequestDeclined, "The organizer rejected your request for this guest; it cannot be sent again.", 400),
            TournamentServiceError.LinkGuestPlayerNotLinkable => Error(
                ErrorCode.LinkGuestPlayerNotLinkable,
                "This player cannot be linked: not found, a guest or external player, or the organizer.", 400),
            TournamentServiceError.LinkRequestNotFound => Error(
                ErrorCode.LinkRequestNotFound, "Link request not found.", 404),
            TournamentServiceError.LinkRequestAlreadyDecided => Error(
                ErrorCode.LinkRequestAlreadyDecided, "The link request was already decided.", 409),
            _ => StatusCode(500)
        };

        /// <summary>
        /// The status of a guest that cannot be linked. Example: NotLinkableStatus(false) gives 400,
        /// NotLinkableStatus(true) gives 409.
        /// </summary>
        private static int NotLinkableStatus(bool linking)
        {
            if (!linking)
            {
                return 400;
            }

            return 409;
        }
    }
}
