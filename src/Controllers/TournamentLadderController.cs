/*
 * Serves the HTTP endpoints of a ladder tournament, under tournaments/{tournamentId}/ladder, to
 * authenticated callers. Each action takes the caller's id from GetUserId, often passes IsAdmin
 * along, and hands the work to the injected tournament service. The service returns its result
 * paired with a nullable TournamentServiceError. Each action checks the error first and turns it
 * into a status code and an error code through LadderError; otherwise it maps the returned model
 * to a response type. The controller keeps no state of its own beyond the injected service and the
 * TimeProvider it reads the current year from.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Tournaments;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

/// <summary>
/// Ladder tournaments: participants record games against each other, and the opponent confirms
/// or rejects each recorded game.
/// </summary>
[Route("tournaments/{tournamentId}/ladder")]
[ApiController]
[Authorize]
public class TournamentLadderController(ITournamentService _tournamentService, TimeProvider _timeProvider) : AldenoControllerBase
{
    /// <summary>
    /// Registers the caller for the ladder. An optional contact phone is normalized first;
    /// <paramref name="request"/>.<see cref="RegisterRequest.RememberPhone"/> decides whether it is kept
    /// on the profile. Returns the caller's participant or waitlist entry, and the player the caller
    /// was paired with, if any.
    /// </summary>
    [HttpPost("register", Name = "RegisterForLadder")]
    [ProducesResponseType(typeof(LadderRegisterResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> RegisterForLadder(int tournamentId, [FromBody] RegisterRequest request, CancellationToken cancellationToken = default)
    {
        // The same caller id is used both to register and to build the response, so the response
        // reflects the caller's own view of their entry.
        var playerId = GetUserId();
        string? phone;
        try
        {
            // The phone is normalized before the service is called, so an invalid number never
            // reaches registration. The string "contactPhone" is the field name the policy puts on
            // ProfileValidationException.Field.
            phone = PlayerProfilePolicy.NormalizePhone(request.ContactPhone, "contactPhone");
        }
        catch (ProfileValidationException ex)
        {
            // The message is the failing field and the policy's message joined by a colon, for
            // example "contactPhone: <message>", returned as 400 with ValidationError.
            return Error(ErrorCode.ValidationError, $"{ex.Field}: {ex.Message}", StatusCodes.Status400BadRequest);
        }

        // Both the normalized phone, which may be null, and RememberPhone are forwarded as they
        // are. Whether the phone is stored on the profile is decided inside the service. Below,
        // registration is used without a null check, which relies on the service returning a
        // registration whenever error is null.
        var (registration, error) = await _tournamentService.RegisterForLadderAsync(tournamentId, playerId, request.HandType,
            IsAdmin(), phone, request.RememberPhone, cancellationToken);
        // The pattern "is { } name" matches only a non-null error and unwraps it from the nullable
        // enum. The same idiom is used by every action below.
        if (error is { } registerError)
            return LadderError(registerError, tournamentId);

        // A registration fills either Participant or WaitlistEntry; the other stays null. As in the
        // tournament's waitlist, WithPair marks the entry only among the first seats a played pair needs.
        var waitlistEntry = registration.WaitlistEntry is { } entry
            ? WaitlistEntryResponse.From(entry, registration.Position, playerId, false)
            : null;
        // Participant is mapped using the current UTC year from the injected TimeProvider, the
        // caller id and IsAdmin. The pair flag is set only when the entry's Position is within
        // PairSeats. For example, with PairSeats 2, positions 1 and 2 get Pair true and position 3
        // is left unchanged. PairedWithPlayerId stays null when the caller was not paired with
        // anyone.
        return Ok(new LadderRegisterResponse
        {
            Status = registration.Status,
            Participant = registration.Participant is { } participant
                ? ParticipantResponse.From(participant, true, _timeProvider.GetUtcNow().Year, playerId, IsAdmin())
                : null,
            WaitlistEntry = waitlistEntry is not null && registration.Position <= registration.PairSeats ? WithPair(waitlistEntry) : waitlistEntry,
            PairedWithPlayerId = registration.PairedWith?.PlayerId,
        });
    }

    /// <summary>
    /// Starts the ladder once it has enough participants. Organizer, or a co-organizer.
    /// </summary>
    [HttpPost("start", Name = "StartLadder")]
    [ProducesResponseType(typeof(TournamentResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> StartLadder(int tournamentId, CancellationToken cancellationToken = default)
    {
        // Besides the tournament and the error, the service returns the current participant count
        // and the required minimum. They are read only to build the NotEnoughParticipants message.
        var (tournament, error, count, min) = await _tournamentService.StartLadderAsync(tournamentId, GetUserId(), IsAdmin(), cancellationToken);
        // This case is handled before the general path because LadderError has no arm for
        // NotEnoughParticipants and would turn it into a bare 500. For example, count 3 and min 4
        // give "Not enough participants: 3 < 4." with InsufficientParticipants.
        if (error == TournamentServiceError.NotEnoughParticipants)
            return Error(ErrorCode.InsufficientParticipants, $"Not enough participants: {count} < {min}.", StatusCodes.Status400BadRequest);
        if (error is { } startError)
            return LadderError(startError, tournamentId);
        // The null-forgiving operator relies on the service returning a tournament whenever it
        // reports no error. The same holds for every "tournament!" below.
        return Ok(TournamentResponse.From(tournament!));
    }

    /// <summary>
    /// Turns the ladder's automatic start on or off. Organizer, or a co-organizer.
    /// </summary>
    [HttpPut("auto-start", Name = "SetLadderAutoStart")]
    [ProducesResponseType(typeof(TournamentResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> SetLadderAutoStart(int tournamentId, [FromBody] LadderAutoStartRequest request, CancellationToken cancellationToken = default)
    {
        // AutoStart is forwarded unchanged. Permission and state failures come back as errors and
        // are mapped by LadderError.
        var (tournament, error) = await _tournamentService.SetLadderAutoStartAsync(tournamentId, GetUserId(), IsAdmin(), request.AutoStart, cancellationToken);
        if (error is { } autoStartError)
            return LadderError(autoStartError, tournamentId);
        return Ok(TournamentResponse.From(tournament!));
    }

    /// <summary>
    /// Sets after how many days pending ladder games are confirmed automatically (1 or 3);
    /// <c>null</c> turns it off. Organizer or co-organizer.
    /// </summary>
    [HttpPut("auto-confirm", Name = "SetLadderAutoConfirm")]
    [ProducesResponseType(typeof(TournamentResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> SetLadderAutoConfirm(int tournamentId, [FromBody] LadderAutoConfirmRequest request, CancellationToken cancellationToken = default)
    {
        // The days value is cast to byte? and the controller does not check it. An
        // InvalidAutoConfirmDays result from the service becomes 400 "autoConfirmDays: 1, 3 or
        // null.".
        var (tournament, error) = await _tournamentService.SetLadderAutoConfirmAsync(tournamentId, GetUserId(), IsAdmin(),
            (byte?)request.AutoConfirmDays, cancellationToken);
        if (error is { } autoConfirmError)
            return LadderError(autoConfirmError, tournamentId);
        return Ok(TournamentResponse.From(tournament!));
    }

    /// <summary>
    /// Updates the ladder's rules: sets in a match (1–5), balance, tiebreak and seating.
    /// Organizer, or a co-organizer.
    /// </summary>
    [HttpPatch(Name = "UpdateLadderRules")]
    [ProducesResponseType(typeof(TournamentResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UpdateLadderRules(int tournamentId, [FromBody] UpdateLadderRulesRequest request, CancellationToken cancellationToken = default)
    {
        // The range check runs before the service call, and a null value matches neither bound, so
        // an omitted SetsInMatch passes through. Values such as 0 or 6 are rejected with
        // InvalidSetsInMatch, the same code LadderError uses for the service's
        // SetsInMatchOutOfRange.
        if (request.SetsInMatch is < 1 or > 5)
            return Error(ErrorCode.InvalidSetsInMatch, "setsInMatch: 1–5 for a ladder.", StatusCodes.Status400BadRequest);

        // After the check, any value present lies in 1–5, so the byte? cast loses nothing.
        // Balance, Tiebreak and Seating are forwarded without checks here.
        var (tournament, error) = await _tournamentService.UpdateLadderRulesAsync(tournamentId, GetUserId(), IsAdmin(),
            (byte?)request.SetsInMatch, request.Balance, request.Tiebreak, request.Seating, cancellationToken);
        if (error is { } rulesError)
            return LadderError(rulesError, tournamentId);
        return Ok(TournamentResponse.From(tournament!));
    }

    /// <summary>
    /// Finishes the ladder. The optional <paramref name="request"/> sets the auto-confirm days
    /// and the registration mode. Organizer, or a co-organizer.
    /// </summary>
    [HttpPost("finish", Name = "FinishLadder")]
    [ProducesResponseType(typeof(TournamentResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> FinishLadder(int tournamentId, [FromBody] LadderFinishRequest? request = null, CancellationToken cancellationToken = default)
    {
        // The body is optional. With no body, days is null and RegMode falls back to the default
        // value of its type. When days is present it is cast to byte.
        var (tournament, error) = await _tournamentService.FinishLadderAsync(tournamentId, GetUserId(), IsAdmin(),
            request?.AutoConfirmDays is { } days ? (byte)days : null, request?.RegMode ?? default, cancellationToken);
        if (error is { } finishError)
            return LadderError(finishError, tournamentId);
        return Ok(TournamentResponse.From(tournament!));
    }

    /// <summary>
    /// Records one game on the ladder against an opponent; it stays pending until the opponent
    /// confirms or rejects it.
    /// </summary>
    [HttpPost("games", Name = "RecordLadderGame")]
    [ProducesResponseType(typeof(LadderRecordResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> RecordLadderGame(int tournamentId, [FromBody] RecordLadderGameRequest request, CancellationToken cancellationToken = default)
    {
        // A single game is wrapped in a one-element collection and sent through the same service
        // method as the batch endpoint. Both endpoints therefore share the same rules and the same
        // LadderRecordResponse shape.
        var (recorded, error) = await _tournamentService.RecordLadderGamesAsync(tournamentId, GetUserId(), [request.ToEntry()], cancellationToken);
        if (error is { } recordError)
            return LadderError(recordError, tournamentId);
        return Ok(RecordResponse(recorded!));
    }

    /// <summary>
    /// Records several ladder games at once, one per item of the request.
    /// </summary>
    [HttpPost("games/batch", Name = "RecordLadderGames")]
    [ProducesResponseType(typeof(LadderRecordResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> RecordLadderGames(int tournamentId, [FromBody] RecordLadderGamesRequest request, CancellationToken cancellationToken = default)
    {
        // Each request item is converted with ToEntry, keeping the request's order. A non-null
        // error comes back as one error for the whole call, and the response then holds no games.
        var (recorded, error) = await _tournamentService.RecordLadderGamesAsync(tournamentId, GetUserId(),
            [.. request.Items.Select(i => i.ToEntry())], cancellationToken);
        if (error is { } recordError)
            return LadderError(recordError, tournamentId);
        return Ok(RecordResponse(recorded!));
    }

    /// <summary>
    /// Confirms a pending ladder game. Only the opponent can.
    /// </summary>
    [HttpPost("games/{gameId:int}/confirm", Name = "ConfirmLadderGame")]
    [ProducesResponseType(typeof(LadderGameResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> ConfirmLadderGame(int tournamentId, int gameId, CancellationToken cancellationToken = default)
    {
        // gameId is passed on to LadderError so that a LadderGameNotFound response names the game.
        var (game, error) = await _tournamentService.ConfirmLadderGameAsync(tournamentId, gameId, GetUserId(), cancellationToken);
        if (error is { } confirmError)
            return LadderError(confirmError, tournamentId, gameId);
        return Ok(LadderGameResponse.From(game!));
    }

    /// <summary>
    /// Confirms every pending game addressed to the caller on the ladder at once. Returns the
    /// confirmed games.
    /// </summary>
    [HttpPost("games/confirm-all", Name = "ConfirmAllLadderGames")]
    [ProducesResponseType(typeof(List<LadderGameResponse>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> ConfirmAllLadderGames(int tournamentId, CancellationToken cancellationToken = default)
    {
        // Confirmation covers the caller's pending games on this ladder in one service call, so
        // there is no gameId for the error message.
        var (confirmed, error) = await _tournamentService.ConfirmAllLadderRecordsAsync(tournamentId, GetUserId(), cancellationToken);
        if (error is { } confirmAllError)
            return LadderError(confirmAllError, tournamentId);
        // Each confirmed model is mapped in the order the service returned them. An empty result
        // yields an empty JSON array with 200.
        return Ok(confirmed!.Select(LadderGameResponse.From).ToList());
    }

    /// <summary>
    /// Rejects a pending ladder game, with a reason. Only the opponent can.
    /// </summary>
    [HttpPost("games/{gameId:int}/reject", Name = "RejectLadderGame")]
    [ProducesResponseType(typeof(LadderGameResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> RejectLadderGame(int tournamentId, int gameId, [FromBody] RejectLadderGameRequest request, CancellationToken cancellationToken = default)
    {
        // The reason from the body is forwarded unchanged. Like confirm, this action maps
        // GameNotPending to 409 and NotGameOpponent to 403.
        var (game, error) = await _tournamentService.RejectLadderGameAsync(tournamentId, gameId, GetUserId(), request.Reason, cancellationToken);
        if (error is { } rejectError)
            return LadderError(rejectError, tournamentId, gameId);
        return Ok(LadderGameResponse.From(game!));
    }

    /// <summary>
    /// Takes back a pending ladder game the caller recorded. Only the author can. 204 on success.
    /// </summary>
    [HttpDelete("games/{gameId:int}", Name = "WithdrawLadderGame")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> WithdrawLadderGame(int tournamentId, int gameId, CancellationToken cancellationToken = default)
    {
        // The service returns only an error. A null error means the game was withdrawn, and the
        // action answers 204 with no body.
        var error = await _tournamentService.WithdrawLadderGameAsync(tournamentId, gameId, GetUserId(), cancellationToken);
        if (error is { } withdrawError)
            return LadderError(withdrawError, tournamentId, gameId);
        return NoContent();
    }

    /// <summary>
    /// Keeps the order of the recorded models and maps each one through LadderGameResponse.From.
    /// Both record endpoints use it.
    /// </summary>
    private static LadderRecordResponse RecordResponse(List<TournamentLadderGameModel> recorded) =>
        new()
        {
            Games = [.. recorded.Select(LadderGameResponse.From)],
        };

    /// <summary>
    /// Marks a waitlist entry as a pair entry.
    /// </summary>
    private static WaitlistEntryResponse WithPair(WaitlistEntryResponse entry)
    {
        // The object passed in is changed in place and the same instance is returned, so the
        // caller's reference sees Pair set as well.
        entry.Pair = true;
        return entry;
    }

    /// <summary>
    /// Maps every service error to one ErrorCode, message and status: 404 for a missing tournament
    /// or game, 403 for permission failures, 409 when a game is already decided or the caller is
    /// already registered, and 400 for invalid input or state. InvalidState, NotRegistrationPhase
    /// and NotInProgress all share InvalidTournamentState. Any value without an arm, including
    /// NotEnoughParticipants, falls to a plain 500 with no error body, so a new service error needs
    /// an arm here to reach the client.
    /// </summary>
    private IActionResult LadderError(TournamentServiceError error, int tournamentId, int? gameId = null) => error switch
    {
        TournamentServiceError.NotFound =>
            Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound),
        TournamentServiceError.NotALadder =>
            Error(ErrorCode.NotALadder, "This tournament is not a ladder.", StatusCodes.Status400BadRequest),
        TournamentServiceError.InvalidState or TournamentServiceError.NotRegistrationPhase or TournamentServiceError.NotInProgress =>
            Error(ErrorCode.InvalidTournamentState, "Not possible in the ladder's current status.", StatusCodes.Status400BadRequest),
        TournamentServiceError.NotOrganizer =>
            Error(ErrorCode.OrganizerOnly, "Only the organizer or a co-organizer can do this.", StatusCodes.Status403Forbidden),
        TournamentServiceError.NotAuthorized =>
            Error(ErrorCode.TournamentNotAuthorized, "You are a co-organizer without the right to finish this ladder.", StatusCodes.Status403Forbidden),
        TournamentServiceError.NotAllParticipantsConfirmed =>
            Error(ErrorCode.TournamentNotConfirmed, "All participants must confirm their participation before the ladder can be started.", StatusCodes.Status400BadRequest),
        TournamentServiceError.InvalidAutoConfirmDays =>
            Error(ErrorCode.ValidationError, "autoConfirmDays: 1, 3 or null.", StatusCodes.Status400BadRequest),
        TournamentServiceError.LadderGameNotFound =>
            Error(ErrorCode.LadderGameNotFound, $"Ladder game {gameId} not found.", StatusCodes.Status404NotFound),
        TournamentServiceError.GameNotPending =>
            Error(ErrorCode.LadderGameNotPending, "The game is already decided.", StatusCodes.Status409Conflict),
        TournamentServiceError.NotGameOpponent =>
            Error(ErrorCode.NotLadderGameOpponent, "Only the opponent decides a game, only its author withdraws it.", StatusCodes.Status403Forbidden),
        TournamentServiceError.RecorderNotParticipant =>
            Error(ErrorCode.RecorderNotParticipant, "Only a confirmed participant of the ladder records games.", StatusCodes.Status403Forbidden),
        TournamentServiceError.OpponentNotParticipant =>
            Error(ErrorCode.OpponentNotParticipant, "The opponent must be another active participant of this ladder.", StatusCodes.Status400BadRequest),
        TournamentServiceError.InvalidSetsNeeded =>
            Error(ErrorCode.InvalidSetsCount, "At least one set; at most 99 sets a side.", StatusCodes.Status400BadRequest),
        TournamentServiceError.SetsInMatchOutOfRange =>
            Error(ErrorCode.InvalidSetsInMatch, "setsInMatch: 1–5 for a ladder.", StatusCodes.Status400BadRequest),
        TournamentServiceError.AlreadyRegistered =>
            Error(ErrorCode.AlreadyRegistered, "Already registered.", StatusCodes.Status409Conflict),
        TournamentServiceError.Removed =>
            Error(ErrorCode.RemovedFromTournament, "You were removed from this tournament by the organizer. Please contact them to rejoin.", StatusCodes.Status403Forbidden),
        TournamentServiceError.ClosedTournament =>
            Error(ErrorCode.TournamentNotJoinable, "This is a closed tournament — the organizer builds the roster. Contact them to be invited.", StatusCodes.Status403Forbidden),
        TournamentServiceError.TournamentFull =>
            Error(ErrorCode.TournamentFull, "Tournament is full.", StatusCodes.Status400BadRequest),
        TournamentServiceError.RatingOutOfRange =>
            Error(ErrorCode.RatingOutOfRange, "Your rating is outside this tournament's allowed range.", StatusCodes.Status400BadRequest),
        _ => StatusCode(StatusCodes.Status500InternalServerError),
    };
}
