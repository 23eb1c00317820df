/*
 * Serves the player-facing tournament flow and score handling: an anonymous duration calculator,
 * registering and cancelling, joining, leaving and managing the waitlist, previewing a reduced
 * participant limit, promoting from the waitlist, and submitting or correcting match scores. Each
 * action except the calculator reads the caller through GetUserId, calls one _tournamentService
 * method and turns its nullable TournamentServiceError into a response with a switch whose last
 * two arms follow one pattern. Any unlisted non-null error gives 500, and only a null error
 * reaches the success arm. Register and JoinWaitlist normalize the contact phone before the
 * service call, and the score endpoints preload the tournament to compute the organizer flag with
 * CanManage.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Idempotency;
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Exceptions;
using ALDENO.Tournaments;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

/// <summary>
/// Tournament system: schema calculator, registration, score submission.
/// </summary>
public partial class TournamentsController : AldenoControllerBase
{
    /// <summary>
    /// Computes tournament duration for a given schema/stage-tree configuration.
    /// </summary>
    [SkipIdempotency]
    [HttpPost("calculator", Name = "CalculateBySchema")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(TournamentCalculatorResponse), StatusCodes.Status200OK)]
    public TournamentCalculatorResponse CalculateBySchema(
        [FromBody] TournamentCalculatorSchemaRequest request)
    {
        // A request without a schema falls back to a default TournamentSchema, so the calculator
        // never receives null.
        var schema = request.Schema ?? new TournamentSchema();
        // The estimator is synchronous and takes only request values, so this endpoint reads no
        // tournament data. That is why it can be anonymous and skip the idempotency handling.
        var estimate = _calculator.EstimateBySchema(
            request.ParticipantCount,
            request.TablesCount,
            request.TargetDurationMinutes,
            schema,
            request.StartTime);

        // The action returns the response type directly rather than IActionResult, so every call
        // that binds succeeds with 200.
        return TournamentCalculatorResponse.From(estimate);
    }

    /// <summary>
    /// Registers an authenticated player for the specified tournament.
    /// </summary>
    [HttpPost("{tournamentId}/register", Name = "Register")]
    [ProducesResponseType(typeof(ParticipantResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Register(
        int tournamentId,
        [FromBody] RegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        // The player registers themselves, so the caller's id is the player, with no route or body
        // id to mismatch.
        var playerId = GetUserId();
        // Declared outside the try so the normalized value is still in scope after the catch.
        string? contactPhone;
        // Phone normalization runs before any service call. A ProfileValidationException becomes
        // an error of the form "field: message", such as "contactPhone: " followed by the
        // exception text, sent with Error's default status, and nothing is stored.
        try { contactPhone = PlayerProfilePolicy.NormalizePhone(request.ContactPhone, "contactPhone"); }
        catch (ProfileValidationException ex)
        { return Error(ErrorCode.ProfileInvalid, ex.Field + ": " + ex.Message); }

        // The normalized phone and the RememberPhone flag go to the service together.
        var result = await _tournamentService.RegisterAsync(
            tournamentId, playerId, request.HandType, IsAdmin(), contactPhone, request.RememberPhone, cancellationToken);

        // The service returns three values. The second is discarded here, so only the participant
        // and the error affect the response.
        var (participant, _, error) = result;
        // Arms without a status code fall back to Error's default. The guard arm must stay before
        // the last arm: that last arm matches anything, so putting it first would turn every
        // unlisted error into a 200 built from a null participant. The successful response
        // includes the contact phone, because the caller is viewing their own registration.
        return error switch
        {
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.RegistrationClosed => Error(ErrorCode.RegistrationClosed, "Registration is not open."),
            TournamentServiceError.AlreadyRegistered => Error(ErrorCode.AlreadyRegistered, "Already registered.", 409),
            TournamentServiceError.TournamentFull => Error(ErrorCode.TournamentFull, "Tournament is full."),
            TournamentServiceError.ParticipantRemovedFromTournament => Error(ErrorCode.ParticipantRemovedFromTournament, "You were removed from this tournament by the organizer. Please contact them to rejoin.", 403),
            TournamentServiceError.ClosedTournament => Error(ErrorCode.ClosedTournament, "This is a closed tournament — the organizer builds the roster. Contact them to be invited.", 403),
            TournamentServiceError.RatingOutOfBounds => Error(ErrorCode.RatingOutOfBounds, "Your rating is outside this tournament's allowed range."),
            TournamentServiceError.WrongSignupChannel => Error(ErrorCode.WrongSignupChannel, "An even-only ladder signs up via POST /tournaments/{id}/ladder/register."),
            _ when error != null => StatusCode(500),
            _ => Ok(ParticipantResponse.From(participant!, includeRttfPii: true, _timeProvider.GetUtcNow().Year, playerId, IsAdmin(), includeContactPhone: true))
        };
    }

    /// <summary>
    /// Cancels the authenticated player's active registration for the tournament.
    /// </summary>
    [HttpDelete("{tournamentId}/register", Name = "CancelRegistration")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> CancelRegistration(
        int tournamentId,
        CancellationToken cancellationToken = default)
    {
        // Only the caller's own registration can be cancelled. There is no participant id in the
        // route.
        var playerId = GetUserId();
        // The service returns only an error, with no entity, so success has nothing to serialize.
        var error = await _tournamentService.CancelRegistrationAsync(tournamentId, playerId, cancellationToken);

        // A missing registration gives a bare NotFound without an ErrorCode body, while a missing
        // tournament gets a coded 404. CancellationClosed is reported with the RegistrationClosed
        // code.
        return error switch
        {
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.CancellationClosed => Error(ErrorCode.RegistrationClosed, "Cannot cancel registration after tournament start."),
            TournamentServiceError.ParticipantNotFound => NotFound(),
            _ when error != null => StatusCode(500),
            _ => NoContent()
        };
    }

    /// <summary>
    /// Adds the authenticated player to a full tournament's waitlist.
    /// </summary>
    [HttpPost("{tournamentId}/waitlist", Name = "JoinWaitlist")]
    [ProducesResponseType(typeof(WaitlistEntryResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> JoinWaitlist(
        int tournamentId,
        [FromBody] RegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        // The caller joins the waitlist as themselves, with the same body type as Register.
        var playerId = GetUserId();
        // Declared before the try so the value can be used after it.
        string? contactPhone;
        // The same phone normalization and error shape as Register. A bad phone stops the request
        // before any waitlist state is touched.
        try { contactPhone = PlayerProfilePolicy.NormalizePhone(request.ContactPhone, "contactPhone"); }
        catch (ProfileValidationException ex)
        { return Error(ErrorCode.ProfileInvalid, ex.Field + ": " + ex.Message); }

        // Along with the entry, the service returns the player's waitlist position, which is
        // passed through to the response.
        var (entry, position, error) = await _tournamentService.JoinWaitlistAsync(
            tournamentId, playerId, request.HandType, contactPhone, request.RememberPhone, cancellationToken);

        // NoVacancyToWait gives a 409 that tells the client to register instead, so a player can
        // only wait when no seat is free. A closed tournament refuses the waitlist with 403.
        return error switch
        {
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.RegistrationClosed => Error(ErrorCode.RegistrationClosed, "Registration is not open."),
            TournamentServiceError.ClosedTournament => Error(ErrorCode.ClosedTournament, "A closed tournament has no waitlist — the organizer builds the roster.", 403),
            TournamentServiceError.AlreadyRegistered => Error(ErrorCode.AlreadyRegistered, "Already in the tournament roster.", 409),
            TournamentServiceError.ParticipantRemovedFromTournament => Error(ErrorCode.ParticipantRemovedFromTournament, "You were removed from this tournament by the organizer. Please contact them to rejoin.", 403),
            TournamentServiceError.RatingOutOfBounds => Error(ErrorCode.RatingOutOfBounds, "Your rating is outside this tournament's allowed range."),
            TournamentServiceError.NoVacancyToWait => Error(ErrorCode.NoVacancyToWait, "A seat is free — register instead of joining the waitlist.", 409),
            _ when error != null => StatusCode(500),
            _ => Ok(WaitlistEntryResponse.From(entry!, position, playerId, false))
        };
    }

    /// <summary>
    /// Removes the authenticated player from the tournament waitlist.
    /// </summary>
    [HttpDelete("{tournamentId}/waitlist/me", Name = "LeaveWaitlist")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> LeaveWaitlist(
        int tournamentId,
        CancellationToken cancellationToken = default)
    {
        // The waitlist entry removed is always the caller's own ("me" in the route).
        var playerId = GetUserId();
        // Only an error comes back. Success means the entry is gone.
        var error = await _tournamentService.LeaveWaitlistAsync(tournamentId, playerId, cancellationToken);

        // A caller with no entry gets a coded 404 rather than a silent 204.
        return error switch
        {
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.WaitlistEntryNotFound => Error(ErrorCode.WaitlistEntryNotFound, "You are not in the waitlist.", 404),
            _ when error != null => StatusCode(500),
            _ => NoContent()
        };
    }

    /// <summary>
    /// Removes a player from the waitlist. Organizer only.
    /// </summary>
    [HttpDelete("{tournamentId}/waitlist/{playerId:int}", Name = "RemoveFromWaitlist")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> RemoveFromWaitlist(
        int tournamentId,
        int playerId,
        CancellationToken cancellationToken = default)
    {
        // The route playerId names the entry to remove, while GetUserId() and IsAdmin() describe
        // the requester the service checks against.
        var error = await _tournamentService.RemoveFromWaitlistAsync(
            tournamentId, playerId, GetUserId(), IsAdmin(), cancellationToken);

        // OrganizerOnly gives a 403, and a missing entry gives a 404 naming the target player.
        return error switch
        {
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.OrganizerOnly => Error(ErrorCode.OrganizerOnly, "Only the organizer can manage the waitlist.", 403),
            TournamentServiceError.WaitlistEntryNotFound => Error(ErrorCode.WaitlistEntryNotFound, $"Player {playerId} is not in the waitlist.", 404),
            _ when error != null => StatusCode(500),
            _ => NoContent()
        };
    }

    /// <summary>
    /// Read-only preview of the roster that a reduced <c>maxParticipants</c>
    /// (and optionally changed even-only and access settings) would leave,
    /// together with the number of players that would overflow.
    /// </summary>
    [HttpGet("{tournamentId}/limit-cut", Name = "PreviewLimitCut")]
    [ProducesResponseType(typeof(LimitCutResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> PreviewLimitCut(
        int tournamentId,
        [FromQuery, Microsoft.AspNetCore.Mvc.ModelBinding.BindRequired] byte maxParticipants,
        [FromQuery] bool? evenOnly = null,
        [FromQuery] TournamentAccess? access = null,
        CancellationToken cancellationToken = default)
    {
        // The caller is needed both for the service's organizer check and for shaping each
        // participant in the response.
        var requesterId = GetUserId();
        // maxParticipants is a required byte, so values range from 0 to 255 and a missing query
        // parameter fails model binding before this call. A null evenOnly or access is passed
        // through unchanged for the service to interpret.
        var (preview, error) = await _tournamentService.PreviewLimitCutAsync(
            tournamentId, maxParticipants, evenOnly, access, requesterId, IsAdmin(), cancellationToken);
        // The year is read once from the injected time provider and reused for every participant
        // in the preview.
        var currentYear = _timeProvider.GetUtcNow().Year;

        // On success, Overflow and the projected roster come from the same preview. Each player is
        // serialized without the contact phone, and IsAdmin() is re-evaluated inside the lambda
        // for each player.
        return error switch
        {
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.OrganizerOnly => Error(ErrorCode.OrganizerOnly, "Only the organizer can edit the tournament.", 403),
            _ when error != null => StatusCode(500),
            _ => Ok(new LimitCutResponse
            {
                Overflow = preview.Overflow,
                Players = [.. preview.Players.Select(p =>
                    ParticipantResponse.From(p, includeRttfPii: true, currentYear, requesterId, IsAdmin(), includeContactPhone: false))]
            })
        };
    }

    /// <summary>
    /// Promotes the specified player from the waitlist into the roster.
    /// Organizer only.
    /// </summary>
    [HttpPost("{tournamentId}/waitlist/{playerId:int}/promote", Name = "PromoteFromWaitlist")]
    [ProducesResponseType(typeof(ParticipantResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> PromoteFromWaitlist(
        int tournamentId,
        int playerId,
        [FromBody] PromoteFromWaitlistRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        // The requester must manage the waitlist. The route playerId is the waiting player to move
        // into the roster.
        var requesterId = GetUserId();
        // The body is optional. A missing body or a missing OverLimit both become false, so the
        // default is to respect the roster limit.
        var (participant, error) = await _tournamentService.PromoteFromWaitlistAsync(
            tournamentId, playerId, request?.OverLimit ?? false, requesterId, IsAdmin(), cancellationToken);
        // The year is read once for building the promoted participant's response.
        var currentYear = _timeProvider.GetUtcNow().Year;

        // RosterFull gives a 409 whose message tells the client to repeat the call with overLimit:
        // true, so exceeding the limit always takes a second, explicit request.
        return error switch
        {
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.OrganizerOnly => Error(ErrorCode.OrganizerOnly, "Only the organizer can manage the waitlist.", 403),
            TournamentServiceError.TournamentAlreadyStarted => Error(ErrorCode.RegistrationClosed, "Players can be added from the waitlist only before the tournament starts.", 400),
            TournamentServiceError.WaitlistEntryNotFound => Error(ErrorCode.WaitlistEntryNotFound, $"Player {playerId} is not in the waitlist.", 404),
            TournamentServiceError.RosterFull => Error(ErrorCode.RosterFull, "The roster is full. Repeat with overLimit: true to add the player over the limit.", 409),
            _ when error != null => StatusCode(500),
            _ => Ok(ParticipantResponse.From(participant!, includeRttfPii: true, currentYear, requesterId, IsAdmin(), includeContactPhone: false))
        };
    }

    /// <summary>
    /// Submits a match score.
    /// Requires Idempotency-Key header.
    /// </summary>
    [HttpPost("{tournamentId}/matches/{matchId}/submit", Name = "SubmitScore")]
    [ProducesResponseType(typeof(TournamentMatchResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> SubmitScore(
        int tournamentId,
        int matchId,
        [FromBody] SubmitMatchScoreRequest request,
        CancellationToken cancellationToken = default)
    {
        // The submitter may be a match participant or an organizer. The service decides which from
        // this id and the flag below.
        var playerId = GetUserId();

        // Only cancellationToken is named, so the repository's default arguments decide how much
        // of the tournament is loaded.
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
        // The organizer flag is computed even when the lookup returned null, and CanManage
        // receives that null.
        var isOrganizer = CanManage(tournament, playerId);

        // The service takes the match id first, unlike most calls here. Both scores go unchecked
        // to the service, which rejects ties and out-of-range values.
        var (match, error) = await _tournamentService.SubmitScoreAsync(
            matchId, tournamentId, playerId, request.Score1, request.Score2, isOrganizer, cancellationToken);

        // Scoring errors such as a tie, an out-of-range score or an unstarted match give 409 or
        // Error's default status. NotParticipant is reported with the OrganizerOnly code and a
        // 403.
        return error switch
        {
            TournamentServiceError.MatchNotFound => Error(ErrorCode.MatchNotFound, $"Match {matchId} not found.", 404),
            TournamentServiceError.TournamentNotActive => Error(ErrorCode.RegistrationClosed, "Tournament is not active."),
            TournamentServiceError.NotOrganizer => Error(ErrorCode.OrganizerOnly, "Only organizer can submit scores.", 403),
            TournamentServiceError.NotParticipant => Error(ErrorCode.OrganizerOnly, "Not a participant of this match.", 403),
            TournamentServiceError.MatchAlreadyCompleted => Error(ErrorCode.RegistrationClosed, "Match already completed.", 409),
            TournamentServiceError.MatchNotStarted => Error(ErrorCode.MatchNotStarted, "Match has not started yet: call the pair to a table first.", 409),
            TournamentServiceError.MatchCannotTie => Error(ErrorCode.MatchCannotTie, "A match cannot end in a tie."),
            TournamentServiceError.ScoreOutOfRange => Error(ErrorCode.ScoreOutOfRange, "The score is out of the accepted range."),
            _ when error != null => StatusCode(500),
            _ => Ok(TournamentMatchResponse.From(match!))
        };
    }

    /// <summary>
    /// Corrects a completed match's score after the fact. Organizer or co-organizer,
    /// only while the tournament is active or finished.
    /// </summary>
    [HttpPut("{tournamentId}/matches/{matchId}/score", Name = "EditMatchScore")]
    [ProducesResponseType(typeof(EditMatchScoreResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> EditMatchScore(
        int tournamentId,
        int matchId,
        [FromBody] SubmitMatchScoreRequest request,
        CancellationToken cancellationToken = default)
    {
        // The editor's id is passed to the service as the acting user.
        var playerId = GetUserId();

        // The tournament is loaded the same way as in SubmitScore, only to compute the organizer
        // flag.
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
        // Co-organizers count here through CanManage.
        var isOrganizer = CanManage(tournament, playerId);

        // Both isOrganizer and IsAdmin() are passed, so the service receives the management flag
        // and the admin flag separately. The impact value it returns travels with the corrected
        // match into the response.
        var (match, impact, error) = await _tournamentService.EditMatchScoreAsync(
            tournamentId, matchId, playerId, isOrganizer, IsAdmin(), request.Score1, request.Score2, cancellationToken);

        // Beyond the shape checks shared with SubmitScore, this mapping covers the refusals
        // specific to corrections. A walkover has no rated game. A result already counted in later
        // ratings, or a guest result since linked to a profile, gives 409, and an expired
        // correction window gives 403. Only a null error builds EditMatchScoreResponse.
        return error switch
        {
            TournamentServiceError.MatchNotFound => Error(ErrorCode.MatchNotFound, $"Match {matchId} not found.", 404),
            TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.OrganizerOnly => Error(ErrorCode.OrganizerOnly, "Only the organizer or a co-organizer can edit a match score.", 403),
            TournamentServiceError.TournamentNotActive => Error(ErrorCode.RegistrationClosed, "Match score can only be edited while the tournament is active or finished.", 400),
            TournamentServiceError.MatchNotCompleted => Error(ErrorCode.MatchNotCompleted, "Only a completed match's score can be edited here.", 400),
            TournamentServiceError.WalkoverScoreNotEditable => Error(ErrorCode.WalkoverScoreNotEditable, "This match has no rated game to correct (a walkover has no rating)."),
            TournamentServiceError.MatchCannotTie => Error(ErrorCode.MatchCannotTie, "A completed match cannot end in a tie."),
            TournamentServiceError.ScoreOutOfRange => Error(ErrorCode.ScoreOutOfRange, "The score is out of the accepted range."),
            TournamentServiceError.RatingDependsOnLaterMatches => Error(ErrorCode.RatingDependsOnLaterMatches, "This match's result is already counted toward the rating and can no longer be edited.", 409),
            TournamentServiceError.GuestResultNotEditable => Error(ErrorCode.GuestResultNotEditable, "This match was played by a guest since linked to a profile without recalculation; its score can no longer be edited.", 409),
            TournamentServiceError.CorrectionWindowExpired => Error(ErrorCode.CorrectionWindowExpired, "The correction window has expired: this tournament finished too long ago to edit a score.", 403),
            _ when error != null => StatusCode(500),
            _ => Ok(EditMatchScoreResponse.From(match!, impact))
        };
    }
}
