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
        var playerId = GetUserId();
        // The service gets both the caller id and the admin flag and decides authorisation itself;
        // a refusal comes back as NotAuthorized and maps to a bare 403 with no error body.
        var (updated, error) = await acp.SetParticipantSeedRatingAsync(
            tournamentId, participantId, request.SeedRating, playerId, IsAdmin(), cancellationToken);
        // Only a null error carries an updated participant, which is why the null-forgiving
        // operator is used on that arm alone; any unmapped error becomes 500.
        return error switch
        {
            null => Ok(ParticipantResponse.From(updated!, true, acu.GetUtcNow().Year,
                callerId: playerId, callerIsAdmin: IsAdmin())),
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
        var (updated, error) = await acp.SetParticipantPaidAsync(
            tournamentId, participantId, request.Paid, playerId, IsAdmin(), cancellationToken);
        // AlreadyStartedOrDone is reported here as a cancelled tournament, so the same service
        // error carries a different meaning than in the seed-rating endpoint.
        return error switch
        {
            null => Ok(ParticipantResponse.From(updated!, true, acu.GetUtcNow().Year,
                callerId: playerId, callerIsAdmin: IsAdmin())),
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
    /// Organizer/admin removes a participant from a tournament.
    /// </summary>
    [HttpDelete("{tournamentId}/participants/{participantId}",
        Name = nameof(RemoveParticipant))]
    [ProducesResponseType(typeof(RemoveParticipantResponse), 200)]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> RemoveParticipant(
        int tournamentId,
        int participantId,
        CancellationToken cancellationToken = default)
    {
        var callerId = GetUserId();
        // The tournament is loaded only to compute the manage flag; if it is null, CanManage
        // receives null through the null-forgiving operator before the service can report
        // TournamentNotFound.
        var tournament = await acm.GetTournamentAsync(
            tournamentId, includeParticipants: false, cancellationToken: cancellationToken);

        // Authorisation here is decided by CanManage rather than IsAdmin alone, so organizers and
        // co-organizers pass the same flag as admins.
        var (outcome, error) = await acp.RemoveParticipantAsync(
            tournamentId, participantId, callerId, CanManage(tournament!, callerId), cancellationToken);

        // Only active participants are returned, so a soft removal (Hard false) drops the removed
        // row from the list the client sees.
        return error switch
        {
            null => Ok(new RemoveParticipantResponse
            {
                Hard = outcome!.Hard,
                AffectedMatchIds = outcome.AffectedMatchIds,
                Participants = outcome.Participants
                    .Where(p => p.IsActive)
                    .Select(p => ParticipantResponse.From(p, true))
                    .ToList(),
            }),
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound,
                $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.NotAuthorized => Error(ErrorCode.TournamentOrganizerRequired,
                "Only the organizer can manage participants.", 403),
            TournamentServiceError.AlreadyStartedOrDone => Error(ErrorCode.TournamentStateConflict,
                "The tournament already ended; the signup list can't change.", 400),
            TournamentServiceError.ParticipantNotFound => Error(ErrorCode.TournamentParticipantNotFound,
                $"Participant {participantId} not found in tournament {tournamentId}.", 404),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// The text speaks of leaving a ladder; no endpoint in this file calls this helper.
    /// </summary>
    // LadderOverError is in TournamentsController.Aliases.cs (part .7 uses it as well).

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
        // As in RemoveParticipant, the manage flag is computed from a tournament that may be null,
        // ahead of the service's own not-found result.
        var tournament = await acm.GetTournamentAsync(
            tournamentId, includeParticipants: false, cancellationToken: cancellationToken);
        var isManager = CanManage(tournament!, requesterId);
        var error = await acp.DropDeclinedAsync(
            tournamentId, playerId, requesterId, isManager, cancellationToken);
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

        // The tournament is loaded here so the organizer check runs in the controller; the
        // walkover service call receives no manage flag and relies on this guard having passed
        // first.
        var tournament = await acm.GetTournamentAsync(
            tournamentId, includeParticipants: false, cancellationToken: cancellationToken);
        if (tournament is null)
            return Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404);

        if (!CanManage(tournament, requesterId))
            return Error(ErrorCode.TournamentOrganizerRequired,
                "Only the organizer or a co-organizer can record walkover.", 403);

        // The service receives the winner id as given in the query; a missing winnerId binds to 0
        // rather than failing model binding.
        var (match, error) = await acp.RecordWalkoverAsync(
            tournamentId, matchId, winnerId, requesterId, cancellationToken);

        // An already completed match is a 409 here, whereas state conflicts in the other endpoints
        // use 400.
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

    /// <summary>
    /// Download this tournament as an iCalendar (.ics) file. <c>alarms</c> adds reminders
    /// (up to 3 comma-separated minute values before start, 0–1440, e.g. <c>60,1440</c>);
    /// <c>lang</c> selects the language the event is rendered in.
    /// </summary>
    [HttpGet("{tournamentId}/calendar.ics")]
    public async System.Threading.Tasks.Task<IActionResult> Calendar(
        int tournamentId,
        [FromQuery] string? alarms = null,
        [FromQuery] string? lang = null,
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<int> alarmMinutes;
        // Parsing runs before any lookup so a malformed alarms value is rejected with 400 without
        // touching the tournament; a null alarms value reaches TryParseAlarms unchanged.
        if (!Tournaments.Calendar.IcsCalendarWriter.TryParseAlarms(alarms, out alarmMinutes))
            return Error(ErrorCode.ValidationFieldInvalid,
                $"alarms: up to {3} comma-separated minute values, 0–{1440}.", 400);

        var (eventData, error) =
            await BuildCalendarEventAsync(tournamentId, lang, cancellationToken, userOnly: false);
        // A lookup failure is returned as the ready-made result from the helper, so eventData is
        // non-null past this line.
        if (error != null) return error;

        // The current UTC time is passed in from the clock abstraction rather than read inside the
        // writer, so output depends only on its inputs.
        var content = Tournaments.Calendar.IcsCalendarWriter.Write(
            eventData!, alarmMinutes, acu.GetUtcNow().UtcDateTime);
        // The text is encoded as UTF-8 to match the charset declared in the content type.
        return File(Encoding.UTF8.GetBytes(content), "text/calendar; charset=utf-8",
            IcsFileName(eventData!.Title, tournamentId));
    }
}
