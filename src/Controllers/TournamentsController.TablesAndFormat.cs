/*
 * Runs an active tournament: finishing it, putting pairs on and taking them off venue tables,
 * sizing and filling the table pool, and changing sets-to-win per stage or the whole format. Each
 * action delegates the work to the tournament service and maps the returned TournamentServiceError
 * through a switch, with null as success and any unnamed error as 500. The three match-level table
 * actions load the tournament with every include off, answer 404 and 403 themselves, then call the
 * service with just the caller id. The four tournament-level actions compute a manage flag with
 * CanManage and leave 404 and 403 to the service's errors. Finishing passes the admin flag
 * instead.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NetTopologySuite.Geometries;
using ALDENO.API.Models.Tournaments;
using ALDENO.Types.ApiResponses;
using ALDENO.Tournaments;

namespace ALDENO.API.Controllers;

public partial class TournamentsController
{
    /// <summary>
    /// Finishes an ACTIVE tournament. Organizer only. Refused while any
    /// match is still open.
    /// </summary>
    [HttpPost("{tournamentId}/finish", Name = "FinishTournament")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> FinishTournament(int tournamentId, CancellationToken cancellationToken = default)
    {
        // No lookup happens here: the caller id and admin flag go straight to the service, which
        // also returns the ids of the matches that block finishing.
        var (result, error, blockingMatchIds) =
            await _tournamentService.FinishTournamentAsync(tournamentId, GetUserId(), IsAdmin(), cancellationToken);

        // NotOrganizer and NeedsOriginalOrganizer are both 403 but carry different codes, so a
        // client can tell a non-organizer from a co-organizer who lacks the finish right. For
        // TournamentHasOpenMatches the id list is expected to be present; with blocking ids 12 and
        // 15 the message reads "Cannot finish: 2 match(es) are still open: 12,15."
        return error switch
        {
            null => Ok(TournamentResponse.From(result!)),
            TournamentServiceError.TournamentNotFound =>
                Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.NotOrganizer =>
                Error(ErrorCode.NotTournamentOrganizer, "Only the organizer or a co-organizer can finish.", 403),
            TournamentServiceError.NeedsOriginalOrganizer =>
                Error(
                    ErrorCode.OnlyOriginalOrganizerCanPerformThisAction,
                    "You are a co-organizer without the right to finish this tournament. Ask the organizer to review the results and finish it.",
                    403
                ),
            TournamentServiceError.InvalidInput =>
                Error(ErrorCode.InvalidTournamentData, "Tournament is not active.", 400),
            TournamentServiceError.TournamentHasOpenMatches =>
                Error(
                    ErrorCode.InvalidTournamentData,
                    $"Cannot finish: {blockingMatchIds!.Count} match(es) are still open: {string.Join(",", blockingMatchIds)}.",
                    400
                ),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Calls a pair to play at a table. Organizer or co-organizer.
    /// </summary>
    [HttpPost("{tournamentId}/matches/{matchId}/call", Name = "CallMatch")]
    [ProducesResponseType(typeof(TournamentMatchResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> CallMatch(
        int tournamentId,
        int matchId,
        [FromBody] CallMatchRequest? request = null,
        CancellationToken cancellationToken = default
    )
    {
        var requesterId = GetUserId();
        // Matches, players and results are not needed for a permission check, so all includes are
        // off. There is no caller position here, so searchFrom is null.
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId,
            includeMatches: false,
            includeParticipants: false,
            includeSchema: false,
            searchFrom: null,
            cancellationToken: cancellationToken
        );

        if (tournament == null)
            return Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404);
        // CanManage needs the loaded tournament, which is why the lookup is made even though none
        // of its related data is needed.
        if (!CanManage(tournament, requesterId))
            return Error(
                ErrorCode.NotTournamentOrganizer,
                "Only the organizer or a co-organizer can call players.",
                403
            );

        // When no body is sent, request is null and request?.TableNumber passes null; the service
        // decides whether a table is required and reports TableNumberRequired if so. The third
        // value, occupiedBy, is read only for the TableOccupied message.
        var (result, error, occupiedBy) = await _tournamentService.CallMatchAsync(
            tournamentId,
            matchId,
            requesterId,
            request?.TableNumber,
            cancellationToken
        );

        // Failures split into 400 for a bad status or table number and 409 for conflicts with the
        // current state of play: a player still undecided by an earlier round, a busy table, or a
        // player already seated elsewhere. A missing match uses the InvalidAssociation code, as in
        // the other table actions here. If occupiedBy is 3, the client reads "Table 3 is already
        // occupied."
        return error switch
        {
            null => Ok(TournamentMatchResponse.From(result!)),
            TournamentServiceError.MatchNotFound =>
                Error(ErrorCode.InvalidAssociation, $"Match {matchId} not found.", 404),
            TournamentServiceError.InvalidInput =>
                Error(ErrorCode.InvalidTournamentData, "Tournament is not active.", 400),
            TournamentServiceError.MatchNotCallable =>
                Error(ErrorCode.InvalidTournamentData, "Match cannot be called in its current status.", 400),
            TournamentServiceError.MatchNotReady =>
                Error(
                    ErrorCode.InvalidTournamentData,
                    "Match is not ready: a player is still to be decided by an earlier round.",
                    409
                ),
            TournamentServiceError.TableNumberRequired =>
                Error(
                    ErrorCode.TournamentTableNumberRequired,
                    "A table number is required to call this pair.",
                    400
                ),
            TournamentServiceError.TableNumberOutOfRange =>
                Error(
                    ErrorCode.TournamentTableNumberOutOfRange,
                    "Table number is outside the tournament's table count.",
                    400
                ),
            TournamentServiceError.TableOccupied =>
                Error(ErrorCode.TournamentTableOccupied, $"Table {occupiedBy} is already occupied.", 409),
            TournamentServiceError.PlayerAlreadyAtTable =>
                Error(
                    ErrorCode.TournamentPlayerAlreadyAtTable,
                    "One or both players are already at another table.",
                    409
                ),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Moves a pair that is already at a table to another table.
    /// Organizer or co-organizer.
    /// </summary>
    [HttpPatch("{tournamentId}/matches/{matchId}", Name = "MoveMatch")]
    [ProducesResponseType(typeof(TournamentMatchResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> MoveMatch(
        int tournamentId,
        int matchId,
        [FromBody] MoveMatchRequest request,
        CancellationToken cancellationToken = default
    )
    {
        var requesterId = GetUserId();
        // Same lookup as CallMatch: only the tournament row is needed, to feed CanManage.
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId,
            includeMatches: false,
            includeParticipants: false,
            includeSchema: false,
            searchFrom: null,
            cancellationToken: cancellationToken
        );

        // Missing tournament and missing rights are answered here, so the service's errors below
        // concern only the match and its table.
        if (tournament == null)
            return Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404);
        if (!CanManage(tournament, requesterId))
            return Error(
                ErrorCode.NotTournamentOrganizer,
                "Only the organizer or a co-organizer can move matches.",
                403
            );

        // The target table comes from the body; the range check against the tournament's table
        // count and the check that the match already holds a table are made by the service.
        var (result, error) = await _tournamentService.MoveMatchAsync(
            tournamentId,
            matchId,
            requesterId,
            request.TableNumber,
            cancellationToken
        );

        // MatchNotAssigned is 400, because moving requires the match to be at a table already;
        // only these four service errors are mapped, and the rest end as 500.
        return error switch
        {
            null => Ok(TournamentMatchResponse.From(result!)),
            TournamentServiceError.MatchNotFound =>
                Error(ErrorCode.InvalidAssociation, $"Match {matchId} not found.", 404),
            TournamentServiceError.InvalidInput =>
                Error(ErrorCode.InvalidTournamentData, "Tournament is not active.", 400),
            TournamentServiceError.TableNumberOutOfRange =>
                Error(
                    ErrorCode.TournamentTableNumberOutOfRange,
                    "Table number is outside the tournament's table count.",
                    400
                ),
            TournamentServiceError.MatchNotAssigned =>
                Error(
                    ErrorCode.TournamentMatchNotAssigned,
                    "Match is not currently assigned to a table.",
                    400
                ),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Releases a match's table. Organizer or co-organizer.
    /// </summary>
    [HttpPost("{tournamentId}/matches/{matchId}/unassign", Name = "UnassignMatch")]
    [ProducesResponseType(typeof(TournamentMatchResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> UnassignMatch(
        int tournamentId,
        int matchId,
        CancellationToken cancellationToken = default
    )
    {
        var requesterId = GetUserId();
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId,
            includeMatches: false,
            includeParticipants: false,
            includeSchema: false,
            searchFrom: null,
            cancellationToken: cancellationToken
        );

        if (tournament == null)
            return Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404);
        if (!CanManage(tournament, requesterId))
            return Error(
                ErrorCode.NotTournamentOrganizer,
                "Only the organizer or a co-organizer can release a table.",
                403
            );

        // Only the ids are sent; the service returns the updated match, or MatchNotAssigned if the
        // match held no table.
        var (result, error) = await _tournamentService.UnassignMatchAsync(tournamentId, matchId, requesterId, cancellationToken);

        // Same outcomes as moving, minus the table-range error, since no table number is involved.
        return error switch
        {
            null => Ok(TournamentMatchResponse.From(result!)),
            TournamentServiceError.MatchNotFound =>
                Error(ErrorCode.InvalidAssociation, $"Match {matchId} not found.", 404),
            TournamentServiceError.InvalidInput =>
                Error(ErrorCode.InvalidTournamentData, "Tournament is not active.", 400),
            TournamentServiceError.MatchNotAssigned =>
                Error(
                    ErrorCode.TournamentMatchNotAssigned,
                    "Match is not currently assigned to a table.",
                    400
                ),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Sets how many tables the venue has. Organizer or co-organizer.
    /// Cannot go below the number of tables in use.
    /// </summary>
    [HttpPost("{tournamentId}/tables", Name = "SetTablesCount")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> SetTablesCount(
        int tournamentId,
        [FromBody] SetTablesCountRequest request,
        CancellationToken cancellationToken = default
    )
    {
        var requesterId = GetUserId();
        // For this action the 404 and 403 come from the service's errors; the lookup only feeds
        // CanManage.
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId,
            includeMatches: false,
            includeParticipants: false,
            includeSchema: false,
            searchFrom: null,
            cancellationToken: cancellationToken
        );

        // The service receives "may manage" here, not an admin flag.
        var canManage = CanManage(tournament, requesterId);

        // The count is forwarded as sent. The messages below name a range of 1 to 50 and a floor
        // of the tables in use, and both checks are made in the service, which reports the range
        // through TableNumberOutOfRange.
        var (result, error) = await _tournamentService.SetTablesCountAsync(
            tournamentId,
            requesterId,
            canManage,
            request.TablesCount,
            cancellationToken
        );

        // Shrinking below the tables in use is a 409 with the occupied-table code, because it
        // conflicts with pairs already seated, while an out-of-range count is plain invalid input
        // and gets 400. For example, with three tables in use, a request for two is refused with
        // 409.
        return error switch
        {
            null => Ok(TournamentResponse.From(result!)),
            TournamentServiceError.TournamentNotFound =>
                Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.NotOrganizer =>
                Error(
                    ErrorCode.NotTournamentOrganizer,
                    "Only the organizer or a co-organizer can change the tables count.",
                    403
                ),
            TournamentServiceError.InvalidInput =>
                Error(ErrorCode.InvalidTournamentData, "Tournament is not active.", 400),
            TournamentServiceError.TableNumberOutOfRange =>
                Error(
                    ErrorCode.TournamentTableNumberOutOfRange,
                    "Tables count must be between 1 and 50.",
                    400
                ),
            TournamentServiceError.TablesInUse =>
                Error(
                    ErrorCode.TournamentTableOccupied,
                    "Cannot reduce below the number of tables in use: free some tables first.",
                    409
                ),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Calls the next pairs to the free tables. Organizer or co-organizer.
    /// </summary>
    [HttpPost("{tournamentId}/tables/fill", Name = "FillFreeTables")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> FillFreeTables(
        int tournamentId,
        CancellationToken cancellationToken = default
    )
    {
        var requesterId = GetUserId();
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId,
            includeMatches: false,
            includeParticipants: false,
            includeSchema: false,
            searchFrom: null,
            cancellationToken: cancellationToken
        );

        // Same flag-passing pattern as SetTablesCount; the service chooses which waiting pairs go
        // to the free tables.
        var canManage = CanManage(tournament, requesterId);

        var (result, error) = await _tournamentService.FillFreeTablesAsync(tournamentId, requesterId, canManage, cancellationToken);

        // Success returns the whole tournament rather than one match, since filling may call
        // several pairs at once.
        return error switch
        {
            null => Ok(TournamentResponse.From(result!)),
            TournamentServiceError.TournamentNotFound =>
                Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.NotOrganizer =>
                Error(
                    ErrorCode.NotTournamentOrganizer,
                    "Only the organizer or a co-organizer can call the next pairs.",
                    403
                ),
            TournamentServiceError.InvalidInput =>
                Error(ErrorCode.InvalidTournamentData, "Tournament is not active.", 400),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Sets how many sets a stage is played to. Organizer or co-organizer.
    /// </summary>
    [HttpPost("{tournamentId}/stage-sets", Name = "SetStageSets")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> SetStageSets(
        int tournamentId,
        [FromBody] SetStageSetsRequest request,
        CancellationToken cancellationToken = default
    )
    {
        var requesterId = GetUserId();
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId,
            includeMatches: false,
            includeParticipants: false,
            includeSchema: false,
            searchFrom: null,
            cancellationToken: cancellationToken
        );

        var canManage = CanManage(tournament, requesterId);

        // Stage and SetsToWin are sent together; the service checks that the format has that stage
        // and that the count lies in the range the message names, 1 to 5.
        var (result, error) = await _tournamentService.SetStageSetsAsync(
            tournamentId,
            requesterId,
            canManage,
            request.Stage,
            request.SetsToWin,
            cancellationToken
        );

        // Both the range and the stage failures are 400. An inactive tournament is also 400
        // through InvalidInput, as it is in every action of this file.
        return error switch
        {
            null => Ok(TournamentResponse.From(result!)),
            TournamentServiceError.TournamentNotFound =>
                Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.NotOrganizer =>
                Error(
                    ErrorCode.NotTournamentOrganizer,
                    "Only the organizer or a co-organizer can change the sets count.",
                    403
                ),
            TournamentServiceError.InvalidInput =>
                Error(ErrorCode.InvalidTournamentData, "Tournament is not active.", 400),
            TournamentServiceError.TournamentSetsToWinOutOfRange =>
                Error(
                    ErrorCode.TournamentSetsToWinOutOfRange,
                    "Sets-to-win must be between 1 and 5.",
                    400
                ),
            TournamentServiceError.StageNotInFormat =>
                Error(
                    ErrorCode.TournamentStageNotInFormat,
                    "This tournament's format does not have the requested stage.",
                    400
                ),
            _ => StatusCode(500),
        };
    }

    /// <summary>
    /// Changes a tournament's format: the tournament type and the schema.
    /// Organizer or co-organizer. A ladder's format cannot be replaced, and
    /// played matches may lock part of the format; the response's
    /// <c>formatEditScope</c> says what remains editable.
    /// </summary>
    [HttpPut("{tournamentId}/format", Name = "ChangeFormat")]
    [ProducesResponseType(typeof(TournamentResponse), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> ChangeFormat(
        int tournamentId,
        [FromBody] ChangeFormatRequest request,
        CancellationToken cancellationToken = default
    )
    {
        var requesterId = GetUserId();
        var tournament = await _tournamentRepository.GetTournamentAsync(
            tournamentId,
            includeMatches: false,
            includeParticipants: false,
            includeSchema: false,
            searchFrom: null,
            cancellationToken: cancellationToken
        );

        var canManage = CanManage(tournament, requesterId);

        // The new tournament type and schema go to the service together. Besides the result and
        // error, the service returns a list of inapplicable-field messages, which is read only
        // when it rejects the format.
        var (result, error, inapplicableFields) = await _tournamentService.ChangeFormatAsync(
            tournamentId,
            requesterId,
            canManage,
            request.TournamentType,
            request.Schema,
            cancellationToken
        );

        // A ladder is refused outright with 400, while a format blocked by played matches is 409
        // and points the client at formatEditScope. For FormatNotAllowed the message is the
        // service's list joined with spaces, so "A." and "B." become "A. B.", and a null list
        // gives an empty message.
        return error switch
        {
            null => Ok(TournamentResponse.From(result!)),
            TournamentServiceError.TournamentNotFound =>
                Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404),
            TournamentServiceError.NotOrganizer =>
                Error(
                    ErrorCode.NotTournamentOrganizer,
                    "Only the organizer or a co-organizer can change the format.",
                    403
                ),
            TournamentServiceError.InvalidInput =>
                Error(ErrorCode.InvalidTournamentData, "Tournament is not active.", 400),
            TournamentServiceError.TournamentIsLadder =>
                Error(ErrorCode.TournamentIsLadder, "A ladder has no format to replace.", 400),
            TournamentServiceError.FormatNotAllowed =>
                Error(
                    ErrorCode.TournamentFormatNotAllowed,
                    string.Join(" ", inapplicableFields ?? Array.Empty<string>()),
                    400
                ),
            TournamentServiceError.FormatLockedByPlay =>
                Error(
                    ErrorCode.TournamentFormatLockedByPlay,
                    "Played matches lock this part of the format; see formatEditScope for what may still change.",
                    409
                ),
            _ => StatusCode(500),
        };
    }
}
