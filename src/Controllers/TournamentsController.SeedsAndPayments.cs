/*
 * Handles four organizer-side actions on one tournament: a participant's seed rating, a
 * participant's paid mark, removal of a declined-list row, and a walkover result. Each action
 * reads the caller's id, hands the work to the tournament service, and turns the service's error
 * value into an HTTP answer through a switch. In that switch null means success, and any error the
 * switch does not name becomes a bare 500. The seed and paid actions pass the caller's admin flag,
 * and the declined-list action passes a manage flag computed from the loaded tournament. The
 * walkover action checks existence and rights itself before calling the service.
 */
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types.ApiResponses;
using System.Text;

namespace ALDENO.API.Controllers;

public partial class TournamentsController : AldenoControllerBase
{
    /// <summary>
    /// Set a participant's manual seed rating.
    /// </summary>
    /// <remarks>
    /// A caller who may not change the rating gets 403; a missing tournament or participant
    /// is 404; a tournament that has already started or an out-of-range rating is 400.
    /// </remarks>
    [HttpPut("{tournamentId}/participants/{participantId}/seed-rating",
        Name = nameof(SetParticipantSeedRating))]
    [ProducesResponseType(typeof(ParticipantResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetParticipantSeedRating(
        int tournamentId,
        int participantId,
        [FromBody] SetParticipantSeedRatingRequest request,
        CancellationToken cancellationToken = default)
    {
        // The caller id is used twice: as the acting player for the service's permission check,
        // and as callerId when the response is shaped.
        var playerId = GetUserId();
        // The controller does no checks of its own here; it forwards the rating, the caller id and
        // the admin flag, and every failure comes back as a TournamentServiceError.
        var (updated, error) = await _tournamentService.SetParticipantSeedRatingAsync(
            tournamentId, participantId, request.SeedRating, playerId, IsAdmin(), cancellationToken);
        // On success updated is non-null, hence the null-forgiving operator; the response also
        // gets the current UTC year from the injected time provider, plus the same caller id and
        // admin flag that went to the service. The 100 to 3000 range appears only in the message
        // text; the limits themselves are applied by the service.
        return error switch
        {
            null => Ok(ParticipantResponse.From(updated!, true, _timeProvider.GetUtcNow().Year,
                callerId: playerId, isAdmin: IsAdmin())),
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound,
                $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.ParticipantNotFound => Error(ErrorCode.TournamentParticipantNotFound,
                $"Participant {participantId} not found.", 404),
            TournamentServiceError.AlreadyStartedOrDone => Error(ErrorCode.TournamentStateConflict,
                "Seed rating can only be changed before the tournament starts.", 400),
            TournamentServiceError.InvalidSeedRating => Error(ErrorCode.TournamentSeedRatingInvalid,
                "Seed rating must be between 100 and 3000.", 400),
            TournamentServiceError.NotAuthorized => StatusCode(403),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Mark (or un-mark) a tournament participant as paid.
    /// 403 when the caller may not set it; 400 on a cancelled tournament; 404 on a missing
    /// tournament OR an unknown participant in that tournament.
    /// </summary>
    [HttpPatch("{tournamentId}/participants/{participantId}/paid",
        Name = nameof(SetParticipantPaid))]
    [ProducesResponseType(typeof(ParticipantResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetParticipantPaid(
        int tournamentId,
        int participantId,
        [FromBody] SetParticipantPaidRequest request,
        CancellationToken cancellationToken = default)
    {
        var playerId = GetUserId();
        var (updated, error) = await _tournamentService.SetParticipantPaidAsync(
            tournamentId, participantId, request.Paid, playerId, IsAdmin(), cancellationToken);
        // Same mapping as the seed-rating action, except that AlreadyStartedOrDone is worded as a
        // cancelled tournament and there is no range error, since the request carries only a flag.
        return error switch
        {
            null => Ok(ParticipantResponse.From(updated!, true, _timeProvider.GetUtcNow().Year,
                callerId: playerId, isAdmin: IsAdmin())),
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound,
                $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.ParticipantNotFound => Error(ErrorCode.TournamentParticipantNotFound,
                $"Participant {participantId} not found.", 404),
            TournamentServiceError.AlreadyStartedOrDone => Error(ErrorCode.TournamentStateConflict,
                "The paid mark cannot be changed in a cancelled tournament.", 400),
            TournamentServiceError.NotAuthorized => StatusCode(403),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Organizer/admin deletes a declined-list row (before the tournament starts only).
    /// </summary>
    [HttpDelete("{tournamentId}/declined/{playerId}",
        Name = nameof(DropDeclined))]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> DropDeclined(
        int tournamentId,
        int playerId,
        CancellationToken cancellationToken = default)
    {
        var requesterId = GetUserId();
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId, includeParticipants: false, cancellationToken: cancellationToken);
        // Rights are judged here with CanManage and passed to the service as a flag; the 403 comes
        // back as the service's NotAuthorized error.
        var isManager = CanManage(tournament!, requesterId);
        var error = await _tournamentService.DropDeclinedAsync(
            tournamentId, playerId, requesterId, isManager, cancellationToken);
        // A missing declined row reuses the participant-not-found error code with its own message,
        // and success is 204 with no body.
        return error switch
        {
            null => NoContent(),
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound,
                $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.NotAuthorized => Error(ErrorCode.TournamentOrganizerRequired,
                "Only the organizer can manage the declined list.", 403),
            TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.TournamentStateConflict,
                "The declined list can only be edited before the tournament starts.", 400),
            TournamentServiceError.DeclinedNotFound => Error(ErrorCode.TournamentParticipantNotFound,
                $"Player {playerId} is not in the declined list.", 404),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Record a walkover on an unfinished match.
    /// Authorisation: tournament organizer or co-organizer.
    /// </summary>
    [HttpPost("{tournamentId}/matches/{matchId}/walkover", Name = nameof(RecordWalkover))]
    [ProducesResponseType(typeof(TournamentMatchResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> RecordWalkover(
        int tournamentId, int matchId, [FromQuery] int winnerId,
        CancellationToken cancellationToken = default)
    {
        var requesterId = GetUserId();

        // Unlike the actions above, existence and rights are checked before the service is called.
        // This means the service is only reached for a tournament the caller may manage, and it is
        // given no manage or admin flag.
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId, includeParticipants: false, cancellationToken: cancellationToken);
        if (tournament is null)
            return Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404);

        if (!CanManage(tournament, requesterId))
            return Error(ErrorCode.TournamentOrganizerRequired,
                "Only the organizer or a co-organizer can record walkover.", 403);

        // winnerId comes from the query string rather than the body. Only MatchNotFound and
        // MatchAlreadyCompleted are mapped below; any other service error ends as 500.
        var (match, error) = await _tournamentService.RecordWalkoverAsync(
            tournamentId, matchId, winnerId, requesterId, cancellationToken);

        // An already completed match is a 409 conflict, not a 400: the request itself is
        // well-formed, but the match's state rules it out.
        return error switch
        {
            null => Ok(TournamentMatchResponse.From(match!)),
            TournamentServiceError.MatchNotFound => Error(ErrorCode.TournamentMatchNotFound,
                $"Match {matchId} not found.", 404),
            TournamentServiceError.MatchAlreadyCompleted => Error(ErrorCode.TournamentStateConflict,
                "Match already completed.", 409),
            _ => StatusCode(500),
        };
    }
}
