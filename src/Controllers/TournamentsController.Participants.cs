/*
 * Exposes the participant- and staff-management endpoints of a tournament: recap editing,
 * co-organizer management, starting a called match, adding registered or guest participants,
 * confirming attendance and correcting a participant's hand type. Every action except the token
 * confirmation takes the caller's id from GetUserId, then hands the work to _tournamentService,
 * which returns a result together with a nullable TournamentServiceError. Some actions first load
 * the tournament through _tournamentRepository and pass CanManage's verdict as the organizer flag,
 * while others pass IsAdmin() and leave the authority decision to the service. A switch expression
 * then turns the error into an HTTP status and an ErrorCode, and any error it does not list
 * becomes a bare 500.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models;
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders.Abstractions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

public partial class TournamentsController : AldenoControllerBase
{
    /// <summary>Sets the recap of a finished tournament. Organizer or co-organizer only.</summary>
    [HttpPatch("{tournamentId}/recap", Name = "SetRecap")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetRecap(
        int tournamentId, [FromBody] SetRecapRequest request, CancellationToken cancellationToken = default)
    {
        // The caller's id is needed twice: for the CanManage check and as the acting user passed
        // to the service.
        var requesterId = GetUserId();

        // The tournament is loaded only to decide the organizer flag, and a null here is not
        // rejected. A missing tournament is left to the service, which answers NotFound and so
        // gives a 404.
        var existing = await _tournamentRepository.GetTournamentAsync(tournamentId, false, false, false, null, cancellationToken);
        // The controller computes the organizer or co-organizer decision here, so the service
        // receives a finished boolean rather than the admin flag the co-organizer endpoints pass.
        var isOrganizer = CanManage(existing, requesterId);

        // The raw request.Text goes to the service unchanged, with no trimming or length check at
        // this layer.
        var (result, error) = await _tournamentService.SetRecapAsync(tournamentId, requesterId, isOrganizer, request.Text, cancellationToken);

        // SetRecap reuses TournamentAlreadyStarted to mean "not finished yet", so that error
        // becomes a 400 whose message asks for a finished tournament instead of speaking of a
        // started one.
        return error switch
        {
            null => Ok(TournamentResponse.From(result!, 500, false)),
            TournamentServiceError.NotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.ForbiddenNotOrganizer => Error(ErrorCode.ForbiddenNotInTournament, "Only the organizer or a co-organizer can edit the recap.", StatusCodes.Status403Forbidden),
            TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.TournamentInvalidState, "The recap can only be edited for a finished tournament.", StatusCodes.Status400BadRequest),
            _ => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>Adds a co-organizer (an existing player), who can then manage the tournament. Organizer-only.</summary>
    [HttpPost("{tournamentId}/co-organizers", Name = "AddCoOrganizer")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> AddCoOrganizer(
        int tournamentId, [FromBody] AddCoOrganizerRequest request, CancellationToken cancellationToken = default)
    {
        // The route has no player id. The player to promote comes from the request body.
        var requesterId = GetUserId();
        // IsAdmin() is passed rather than CanManage, so the service decides alone whether the
        // caller is the creator or an admin. The co-organizer messages below mention only the
        // organizer (creator).
        var (result, error) =
            await _tournamentService.AddCoOrganizerAsync(tournamentId, requesterId, IsAdmin(), request.PlayerId, request.CanFinish, cancellationToken);
        // The three co-organizer endpoints share one error mapping, so a new service error added
        // for any of them needs an arm in CoOrganizerResult. Otherwise it falls through to 500.
        return CoOrganizerResult(tournamentId, result, error);
    }

    /// <summary>Toggles whether a co-organizer can finish the tournament. Organizer-only.</summary>
    [HttpPatch("{tournamentId}/co-organizers/{playerId}", Name = "SetCoOrganizerCanFinish")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetCoOrganizerCanFinish(
        int tournamentId, int playerId, [FromBody] SetCoOrganizerCanFinishRequest request, CancellationToken cancellationToken = default)
    {
        // Here the co-organizer is identified by the route's playerId, while the new CanFinish
        // value comes from the body.
        var requesterId = GetUserId();
        // The call has the same argument shape as AddCoOrganizerAsync except that the target
        // player comes from the route.
        var (result, error) =
            await _tournamentService.SetCoOrganizerCanFinishAsync(tournamentId, requesterId, IsAdmin(), playerId, request.CanFinish, cancellationToken);
        // On success the whole tournament is returned, not just the changed co-organizer, so the
        // client can refresh its view from one response.
        return CoOrganizerResult(tournamentId, result, error);
    }

    /// <summary>Removes a co-organizer. Organizer-only.</summary>
    [HttpDelete("{tournamentId}/co-organizers/{playerId}", Name = "RemoveCoOrganizer")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> RemoveCoOrganizer(int tournamentId, int playerId, CancellationToken cancellationToken = default)
    {
        // The requester id is the acting user. The route playerId is the co-organizer being
        // removed, and the two are never compared here.
        var requesterId = GetUserId();
        // The call carries no body. Removal needs only the tournament, the target player and the
        // caller's authority.
        var (result, error) = await _tournamentService.RemoveCoOrganizerAsync(tournamentId, requesterId, IsAdmin(), playerId, cancellationToken);
        // A playerId that is not a co-organizer comes back as CoOrganizerNotFound, which the
        // shared mapper turns into a 404.
        return CoOrganizerResult(tournamentId, result, error);
    }

    /// <summary>
    /// Shared error-to-response mapping for the co-organizer endpoints. A null error means success
    /// and serializes the updated tournament. The invalid-player and limit errors give 400 and 409,
    /// and any unlisted error gives 500. The arms are constant patterns, so their order does not
    /// affect which one matches.
    /// </summary>
    private IActionResult CoOrganizerResult(int tournamentId, TournamentModel? result, TournamentServiceError? error) => error switch
    {
        null => Ok(TournamentResponse.From(result!, 500, false)),
        TournamentServiceError.NotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
        TournamentServiceError.ForbiddenNotOrganizer => Error(ErrorCode.ForbiddenNotInTournament, "Only the organizer (creator) can manage co-organizers.", StatusCodes.Status403Forbidden),
        TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.TournamentInvalidState, "Co-organizers can only be changed before the tournament is finished or cancelled.", StatusCodes.Status400BadRequest),
        TournamentServiceError.CoOrganizerInvalidPlayer => Error(ErrorCode.TournamentCoOrganizerInvalidPlayer, "This player cannot be a co-organizer (the organizer or a guest).", StatusCodes.Status400BadRequest),
        TournamentServiceError.CoOrganizerLimitReached => Error(ErrorCode.TournamentCoOrganizerLimitReached, "The tournament already has the maximum number of co-organizers.", StatusCodes.Status409Conflict),
        TournamentServiceError.CoOrganizerNotFound => Error(ErrorCode.TournamentCoOrganizerNotFound, "This player is not a co-organizer of the tournament.", StatusCodes.Status404NotFound),
        _ => StatusCode(StatusCodes.Status500InternalServerError)
    };

    /// <summary>Start a called match (organizer only).</summary>
    [HttpPost("{tournamentId}/matches/{matchId}/start", Name = "StartMatch")]
    [ProducesResponseType(typeof(TournamentMatchResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> StartMatch(int tournamentId, int matchId, CancellationToken cancellationToken = default)
    {
        // StartMatch passes IsAdmin() and lets the service check organizer rights.
        var userId = GetUserId();
        // The tournament and match ids travel separately, so the service can tell a missing
        // tournament (NotFound) from a missing match (MatchNotFound) and report each with its own
        // 404 message.
        var (result, error) = await _tournamentService.StartMatchAsync(tournamentId, matchId, userId, IsAdmin(), cancellationToken);
        // A match that is not in Called status gives a 400. ForbiddenNotOrganizer gives a bare 403
        // with no ErrorCode body, unlike the recap and co-organizer endpoints.
        return error switch
        {
            null => Ok(TournamentMatchResponse.From(result!)),
            TournamentServiceError.NotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.MatchNotFound => Error(ErrorCode.TournamentMatchNotFound, $"Match {matchId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.MatchNotCalled => Error(ErrorCode.TournamentInvalidState, "Match is not in Called status.", StatusCodes.Status400BadRequest),
            TournamentServiceError.ForbiddenNotOrganizer => StatusCode(StatusCodes.Status403Forbidden),
            _ => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>
    /// Add a participant (organizer only), optionally with hand type.
    /// </summary>
    [HttpPost("{tournamentId}/participants", Name = "AddParticipant")]
    [ProducesResponseType(typeof(ParticipantResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> AddParticipant(
        int tournamentId,
        [FromQuery] int playerId,
        [FromQuery] HandType handType = HandType.Unknown,
        CancellationToken cancellationToken = default)
    {
        // The caller's id is used both for the CanManage check and as the requester in the
        // response model.
        var requesterId = GetUserId();
        // The tournament is loaded before the player so its presence can decide whether the player
        // check below may answer first.
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId, false, false, false, null, cancellationToken);
        // CanManage receives the tournament even when it is null, so it gets the lookup result
        // unchecked.
        var isOrganizer = CanManage(tournament, requesterId);

        // The player lookup runs before the service call so that an unknown playerId gets its own
        // PlayerNotFound code instead of a generic service error.
        var player = await _playerRepository.GetPlayerAsync(playerId, false, false, false, cancellationToken);
        // The player-not-found 404 is returned only when the tournament exists. If the tournament
        // is missing, the code goes on to the service, so a request with both ids wrong is
        // answered by the service's result, normally the tournament-not-found 404.
        if (player == null && tournament != null)
            return Error(ErrorCode.PlayerNotFound, $"Player {playerId} not found.", StatusCodes.Status404NotFound);

        // handType defaults to HandType.Unknown when the query string leaves it out, and is passed
        // on as is.
        var (result, error) = await _tournamentService.AddParticipantAsync(tournamentId, playerId, handType, requesterId, isOrganizer, cancellationToken);
        // Re-adding a registered player gives 409 AlreadyRegistered. The service's
        // TournamentAlreadyStarted is reported as a finished/cancelled tournament.
        return error switch
        {
            null => Ok(ParticipantResponse.From(result!, true, _timeProvider.GetUtcNow().Year, requesterId, IsAdmin())),
            TournamentServiceError.NotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.ForbiddenNotOrganizer => Error(ErrorCode.ForbiddenNotInTournament, "Only organizer can add participants.", StatusCodes.Status403Forbidden),
            TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.TournamentInvalidState, "Cannot add participants to finished/cancelled tournament.", StatusCodes.Status400BadRequest),
            TournamentServiceError.AlreadyRegistered => Error(ErrorCode.TournamentAlreadyRegistered, "Player already registered.", StatusCodes.Status409Conflict),
            _ => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>
    /// Add a guest participant by name (organizer only), optionally with a seed rating.
    /// </summary>
    [HttpPost("{tournamentId}/participants/guest", Name = "AddGuestParticipant")]
    [ProducesResponseType(typeof(ParticipantResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> AddGuestParticipant(
        int tournamentId,
        [FromBody] AddGuestParticipantRequest request,
        CancellationToken cancellationToken = default)
    {
        // Unlike AddParticipant, this endpoint does not preload the tournament. Authority is
        // decided in the service from IsAdmin().
        var requesterId = GetUserId();
        // Null, empty and whitespace-only names are rejected with a 400 before the service is
        // called. This also lets the DuplicateParticipantName arm below call request.Name.Trim()
        // without a null check.
        if (string.IsNullOrWhiteSpace(request.Name))
            return Error(ErrorCode.TournamentGuestNameRequired, "Guest name is required.", StatusCodes.Status400BadRequest);

        // SeedRating and HandType come straight from the body. Any range check on the rating
        // belongs to the service, which signals GradePointsOutOfRange.
        var (result, error) = await _tournamentService.AddGuestParticipantAsync(
            tournamentId, request.Name, request.HandType, request.SeedRating, requesterId, IsAdmin(), cancellationToken);
        // This mapping has the most guest-specific arms: a full tournament and a bad seed rating
        // give 400, a name clash with an existing participant gives 409, and a ladder tournament
        // refuses guests outright with 400.
        return error switch
        {
            null => Ok(ParticipantResponse.From(result!, true, _timeProvider.GetUtcNow().Year, requesterId, IsAdmin())),
            TournamentServiceError.NotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.ForbiddenNotOrganizer => Error(ErrorCode.ForbiddenNotInTournament, "Only organizer can add participants.", StatusCodes.Status403Forbidden),
            TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.TournamentInvalidState, "Cannot add participants to finished/cancelled tournament.", StatusCodes.Status400BadRequest),
            TournamentServiceError.TournamentFull => Error(ErrorCode.TournamentFull, "Tournament is full.", StatusCodes.Status400BadRequest),
            TournamentServiceError.GradePointsOutOfRange => Error(ErrorCode.TournamentGradePointsOutOfRange, "Seed rating must be between 100 and 3000.", StatusCodes.Status400BadRequest),
            TournamentServiceError.DuplicateParticipantName => Error(ErrorCode.TournamentDuplicateParticipantName, $"A participant named '{request.Name.Trim()}' is already in this tournament.", StatusCodes.Status409Conflict),
            TournamentServiceError.GuestNotAllowedInLadder => Error(ErrorCode.LadderGuestNotAllowed, "A ladder takes no guests: its players confirm their games, so a guest has to sign up.", StatusCodes.Status400BadRequest),
            _ => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>Confirm own participation / attend tournament.</summary>
    [HttpPost("{tournamentId}/participants/{participantId}/confirm", Name = "ConfirmParticipation")]
    [ProducesResponseType(typeof(ParticipantResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ConfirmParticipation(
        int tournamentId, int participantId, CancellationToken cancellationToken = default)
    {
        // Here the caller's id is both the confirming player and the subject of the CanManage
        // check.
        var playerId = GetUserId();
        // As in SetRecap, a missing tournament is not checked here. The service reports it as
        // NotFound.
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, false, false, false, null, cancellationToken);
        // The organizer flag lets a manager confirm on another participant's behalf. Whether a
        // plain player may confirm this participantId is the service's decision, signalled by
        // ForbiddenNotOrganizer.
        var isOrganizer = CanManage(tournament, playerId);

        // Confirmation by a signed-in user goes through the same service method as the token flow
        // below, differing only in where the ids and the organizer flag come from.
        var (result, error) = await _tournamentService.ConfirmParticipationAsync(tournamentId, participantId, playerId, isOrganizer, cancellationToken);
        // A second confirmation here gives a 400 ParticipantAlreadyConfirmed, whereas the token
        // endpoint treats the same error as success.
        return error switch
        {
            null => Ok(ParticipantResponse.From(result!, true, _timeProvider.GetUtcNow().Year, playerId, IsAdmin())),
            TournamentServiceError.NotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.ParticipantNotFound => Error(ErrorCode.TournamentParticipantNotFound, $"Participant {participantId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.TournamentInvalidState, "Participation can only be confirmed while the tournament is open for registration.", StatusCodes.Status400BadRequest),
            TournamentServiceError.ParticipantAlreadyConfirmed => Error(ErrorCode.TournamentAlreadyRegistered, "Participation already confirmed.", StatusCodes.Status400BadRequest),
            TournamentServiceError.ForbiddenNotOrganizer => StatusCode(StatusCodes.Status403Forbidden),
            _ => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>Confirm own participation / attend tournament using emailed token.</summary>
    [AllowAnonymous]
    [HttpPost("participants/confirm-by-token", Name = "ConfirmParticipationByToken")]
    [ProducesResponseType(typeof(ParticipantResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ConfirmParticipationByToken(
        [FromBody] ConfirmByTokenRequest request, CancellationToken cancellationToken = default)
    {
        // The endpoint is anonymous, so the token is the only credential. It is turned into
        // tournament, participant and player ids before anything else runs.
        var redeemed = await _participationTokenService.RedeemAsync(request.Token, cancellationToken);
        // A null redemption, whether the token is unknown, malformed or expired, gives a single
        // 400 without revealing which of these it was.
        if (redeemed is null)
            return Error(ErrorCode.TournamentParticipantConfirmationTokenInvalid, "The confirmation link is invalid or has expired.", StatusCodes.Status400BadRequest);

        // All three ids come from the redeemed token and none from the route or the signed-in
        // user, so a caller cannot choose which participation is confirmed.
        var (tournamentId, participantId, playerId) = redeemed.Value;

        // The organizer flag is always false here, so the token can only confirm as the player it
        // names.
        var (result, error) = await _tournamentService.ConfirmParticipationAsync(
            tournamentId, participantId, playerId, false, cancellationToken);
        // ParticipantAlreadyConfirmed maps to 200 rather than an error, so opening the same link
        // twice still ends in success. The admin flag in the response model is fixed at false
        // because no user is signed in.
        return error switch
        {
            null => Ok(ParticipantResponse.From(result!, true, _timeProvider.GetUtcNow().Year, playerId, false)),
            TournamentServiceError.NotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.ParticipantNotFound => Error(ErrorCode.TournamentParticipantNotFound, $"Participant {participantId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.TournamentInvalidState, "Participation can only be confirmed while the tournament is open for registration.", StatusCodes.Status400BadRequest),
            TournamentServiceError.ParticipantAlreadyConfirmed => Ok(ParticipantResponse.From(result!, true, _timeProvider.GetUtcNow().Year, playerId, false)),
            _ => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>Organizer corrects the hand type recorded for a participant before the tournament starts.</summary>
    [HttpPut("{tournamentId}/participants/{participantId}", Name = "SetParticipantHand")]
    [ProducesResponseType(typeof(ParticipantResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetParticipantHand(
        int tournamentId, int participantId, [FromBody] UpdateParticipantRequest request, CancellationToken cancellationToken = default)
    {
        // The requester's id is passed as the acting user. The route participantId names the
        // participant whose hand is changed.
        var playerId = GetUserId();
        // The request's HandType goes to the service as is, and authority and state checks are
        // left to it.
        var (result, error) = await _tournamentService.SetParticipantHandAsync(
            tournamentId, participantId, request.HandType, playerId, IsAdmin(), cancellationToken);
        // A started tournament gives a 400 saying hands can only change before the start. A
        // non-organizer gets a bare 403 with no body.
        return error switch
        {
            null => Ok(ParticipantResponse.From(result!, true, _timeProvider.GetUtcNow().Year, playerId, IsAdmin())),
            TournamentServiceError.NotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.ParticipantNotFound => Error(ErrorCode.TournamentParticipantNotFound, $"Participant {participantId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.TournamentInvalidState, "Participant's hand can only be changed before the tournament starts.", StatusCodes.Status400BadRequest),
            TournamentServiceError.ForbiddenNotOrganizer => StatusCode(StatusCodes.Status403Forbidden),
            _ => StatusCode(StatusCodes.Status500InternalServerError)
        };
    }
}
