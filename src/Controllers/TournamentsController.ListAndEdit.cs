/*
 * Handles three tournament operations: a filtered, paged list of tournaments; removing a
 * participant; and editing a tournament's settings. Each one reads the requester with GetUserId.
 * The removal and edit methods also load the tournament through _tournamentRepository and decide
 * organizer rights with CanManage. They then hand the real work to _tournamentService and turn
 * each TournamentServiceError it returns into an HTTP status and error body. Because GetAsync is
 * marked NonAction, it is not routed on its own and is only reached by code that calls it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Tournaments;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

public partial class TournamentsController
{
    /// <summary>
    /// Page of tournaments for the list screen, with an optional geo filter. Served as GET /tournaments through the read cache
    /// by GetTournaments (TournamentsController.cs), which builds its pages with this.
    /// </summary>
    [NonAction]
    public async Task<TournamentsPageResponse> GetAsync(
        [FromQuery] double? longitude = null,
        [FromQuery] double? latitude = null,
        [FromQuery] int pageSize = DefaultPageSize,
        [FromQuery] TournamentStatus? status = null,
        [FromQuery] TournamentStatus[]? statuses = null,
        [FromQuery] TournamentType? tournamentType = null,
        [FromQuery] bool includeLadders = false,
        [FromQuery] TournamentAccess? access = null,
        [FromQuery] int? chatId = null,
        [FromQuery] bool mine = false,
        [FromQuery] bool hideExpired = false,
        [FromQuery] bool hideEmptyCancelled = false,
        [FromQuery] bool freeSeatsOnly = false,
        [FromQuery] int currentPage = 1,
        CancellationToken cancellationToken = default)
    {
        // Later checks treat only a positive id as a real requester, so the "mine" filter and
        // active-match loading are switched off for anything else.
        var requesterId = GetUserId();

        // A point is built only when both coordinates are present; one coordinate alone is ignored
        // and the list is not geo-filtered.
        var point = longitude.HasValue && latitude.HasValue
            ? Geocoding.CreatePoint(longitude.Value, latitude.Value)
            : null;

        // Out-of-range sizes are pulled to the nearest bound: zero or a negative value becomes
        // MinPageSize, and anything above MaxPageSize becomes MaxPageSize.
        pageSize = Math.Clamp(pageSize, MinPageSize, MaxPageSize);

        // An empty statuses array counts as no statuses filter. Ladders are left out unless
        // includeLadders is set. ExcludeDraftsNotOwnedBy always gets the requester id, even a
        // non-positive one. Matches for active tournaments load only for a positive requester when
        // MayContainActive accepts the status and statuses filters.
        var filter = new TournamentFilter
        {
            Status = status,
            Statuses = statuses is { Length: > 0 } ? statuses : null,
            TournamentType = tournamentType,
            ExcludeLadders = !includeLadders,
            Access = access,
            ChatId = chatId,

            ParticipantOrOrganizerId = mine && requesterId > 0 ? requesterId : null,

            HideExpiredRegistrations = hideExpired,
            HideEmptyCancelled = hideEmptyCancelled,
            OnlyFreeSeats = freeSeatsOnly,

            RequesterId = requesterId,
            ExcludeDraftsNotOwnedBy = requesterId,

            IncludeMatchesForActive = requesterId > 0
                && MayContainActive(status, statuses),
        };

        // currentPage is passed on as given, while pageSize has already been clamped above.
        var pageInfo = new PageInfo
        {
            CurrentPage = currentPage,
            PageSize = pageSize,
        };

        // The repository returns the page of tournaments together with its page info, and that
        // info goes into the response unchanged.
        var (tournaments, info) = await _tournamentRepository.GetTournamentsAsync(
            filter, pageInfo, point, cancellationToken);

        var precision = _aldenoConfiguration.GeoSearchPrecisionInMeters;
        // Each list item is shaped with the requester id and the configured geo search precision
        // in meters.
        var items = tournaments
            .Select(t => TournamentListItem.From(t, requesterId, precision))
            .ToList();

        return new TournamentsPageResponse(items, info);
    }

    [HttpDelete("{tournamentId:int}/participants/{participantId:int}", Name = "RemoveParticipant")]
    [ProducesResponseType(typeof(RemoveParticipantResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> RemoveParticipantAsync(
        int tournamentId, int participantId,
        CancellationToken cancellationToken = default)
    {
        var requesterId = GetUserId();
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
        // tournament may be null here; CanManage receives it anyway, and a missing tournament is
        // reported later by the service as NotFound.
        var asOrganizer = CanManage(tournament, requesterId);
        // A player withdrawing their own Open entry is not an organizer removal.
        var selfWithdraw = tournament is not null
            && tournament.Access == TournamentAccess.Open
            && await _tournamentRepository.GetParticipantByIdAsync(participantId, cancellationToken) is { } mine
            && mine.TournamentId == tournamentId
            && mine.PlayerId == requesterId
            && !(mine.Confirmed
                && tournament.TournamentType == TournamentType.Swiss
                && tournament.Status == TournamentStatus.Draft);

        // The && chain stops at the first false test, so the participant is looked up only for an
        // existing Open tournament. Self-withdrawal needs that participant to belong to this
        // tournament and this requester. A confirmed entry in a Swiss tournament still in Draft is
        // excluded and falls through to the removal path below.
        if (selfWithdraw)
        {
            // Declining answers 200 with Declined set, while the organizer path answers 200 with the
            // removal's outcome and Declined false, so clients can tell which of the two happened.
            var declineError = await _tournamentService.DeclineParticipationAsync(
                tournamentId, participantId, requesterId, cancellationToken);

            // On this path Forbidden answers a bare 403 with no error body, unlike the organizer
            // path. Finished maps to LadderOverError, and any error not listed becomes a 500.
            return declineError switch
            {
                null => Ok(new RemoveParticipantResponse { Declined = true }),
                TournamentServiceError.NotFound =>
                    Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.",
                        StatusCodes.Status404NotFound),
                TournamentServiceError.AlreadyStarted =>
                    Error(ErrorCode.TournamentInvalidState,
                        "Cannot decline after the tournament has started.", StatusCodes.Status400BadRequest),
                TournamentServiceError.Forbidden =>
                    StatusCode(StatusCodes.Status403Forbidden),
                TournamentServiceError.Finished =>
                    LadderOverError(),
                TournamentServiceError.ParticipantNotFound =>
                    Error(ErrorCode.TournamentParticipantNotFound,
                        $"Participant {participantId} not found.", StatusCodes.Status404NotFound),
                _ => StatusCode(StatusCodes.Status500InternalServerError),
            };
        }

        // All requests that are not self-withdrawals land here, including a requester's own
        // confirmed Swiss draft entry. asOrganizer is passed so the service, not the controller,
        // decides whether the removal is forbidden.
        var (outcome, error) = await _tournamentService.RemoveParticipantAsync(
            tournamentId, participantId, requesterId, asOrganizer, cancellationToken);
        // Success means outcome is set. The response copies Hard and AffectedMatchIds, keeps only
        // active participants, and shapes each one according to asOrganizer.
        if (error is null)
            return Ok(new RemoveParticipantResponse
            {
                Hard = outcome!.Hard,
                AffectedMatchIds = outcome.AffectedMatchIds,
                Participants = outcome.Participants
                    .Where(p => p.IsActive)
                    .Select(p => ParticipantResponse.From(p, asOrganizer))
                    .ToList(),
            });

        // Each listed error gets its own code and status; any other value becomes a 500.
        return error switch
        {
            TournamentServiceError.NotFound =>
                Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.",
                    StatusCodes.Status404NotFound),
            TournamentServiceError.Forbidden =>
                Error(ErrorCode.TournamentManagementForbidden, "Only organizer can remove participants.",
                    StatusCodes.Status403Forbidden),
            TournamentServiceError.ParticipantNotFound =>
                Error(ErrorCode.TournamentParticipantNotFound,
                    $"Participant {participantId} not found.", StatusCodes.Status404NotFound),
            TournamentServiceError.Finished =>
                LadderOverError(),
            _ => StatusCode(StatusCodes.Status500InternalServerError),
        };
    }

    /// <summary>
    /// Edit a tournament's settings. Organizer only; linking a new
    /// announcement chat needs the right to post there.
    /// </summary>
    [HttpPut("{tournamentId:int}")]
    public async Task<IActionResult> UpdateAsync(
        int tournamentId,
        [FromBody] UpdateTournamentRequest request,
        CancellationToken cancellationToken = default)
    {
        var requesterId = GetUserId();
        var tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
        // canManage is worked out once and used for both the chat-link check and the service call,
        // so the two always agree.
        var canManage = CanManage(tournament, requesterId);

        // The chat right is checked only for an existing tournament the requester can manage when
        // NewAnnounceTarget yields a chat id. Because && stops early, MayLinkChatAsync is awaited
        // only in that case; other requests go on to the service, which reports not-found or
        // forbidden itself.
        if (tournament is not null && canManage
            && NewAnnounceTarget(tournament, request) is { } announceChatId
            && !await MayLinkChatAsync(announceChatId, cancellationToken))
            return ChatLinkForbidden(announceChatId);

        // The start date is split into its UTC instant and its offset in whole minutes as a short;
        // for example, +03:00 gives 180 and -05:30 gives -330. A null StartDate leaves both fields
        // null. Null CoOrganizers or Ladder stay null, while an empty co-organizer list is passed
        // on as an empty list.
        var update = new TournamentUpdate
        {
            Name = request.Name,
            Description = request.Description,
            Status = request.Status,
            Access = request.Access,
            SetsInMatch = request.SetsInMatch,
            StartDate = request.StartDate?.UtcDateTime,
            StartDateUtcOffsetMinutes = (short?)request.StartDate?.Offset.TotalMinutes,
            RegistrationDeadline = request.RegistrationDeadline,
            PlaceAddress = request.PlaceAddress,
            VenueId = request.VenueId,
            MinRating = request.MinRating,
            MaxRating = request.MaxRating,
            OnlyRated = request.OnlyRated,
            OnlyChatMembers = request.OnlyChatMembers,
            MinParticipants = request.MinParticipants,
            MaxParticipants = request.MaxParticipants,
            EntryFeeNote = request.EntryFeeNote,
            ResultInputMode = request.ResultInputMode,
            WalkoverScore = request.WalkoverScore,
            AutoCallEnabled = request.AutoCallEnabled,
            ChatId = request.ChatId,
            AnnounceTopicId = request.AnnounceTopicId,
            AnnounceRepostAfterMessages = request.AnnounceRepostAfterMessages,
            AnnounceRepostAfterHours = request.AnnounceRepostAfterHours,
            Plan = request.Plan,
            CoOrganizers = request.CoOrganizers?
                .Select(c => new CoOrganizerInput(c.PlayerId, c.CanFinish))
                .ToList(),
            Ladder = request.Ladder?.ToSettings(),
        };

        // Organizer rights and admin status go in as separate flags. The service returns the
        // updated tournament, an error, and the fields that failed validation.
        var (updated, error, invalidFields) = await _tournamentService.UpdateTournamentAsync(
            tournamentId, requesterId, canManage, IsAdmin(), update, cancellationToken);

        // On success the response is built with fixed positional arguments rather than values from
        // this request. ValidationFailed carries invalidFields in its body, AccessLocked answers
        // 409, and related co-organizer, ladder or announce errors are passed with their exact
        // value to shared helpers. Any other error becomes a 500.
        return error switch
        {
            null => Ok(TournamentResponse.From(
                updated, 500, false, null, 0, false, null, null, null, true, null)),
            TournamentServiceError.NotFound =>
                Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.",
                    StatusCodes.Status404NotFound),
            TournamentServiceError.Forbidden =>
                Error(ErrorCode.TournamentManagementForbidden, "Only organizer can edit.",
                    StatusCodes.Status403Forbidden),
            TournamentServiceError.NotEditable =>
                Error(ErrorCode.TournamentInvalidState, "Cannot edit active or finished tournament.",
                    StatusCodes.Status400BadRequest),
            TournamentServiceError.AccessLocked =>
                Error(ErrorCode.TournamentInvalidState,
                    "Access mode cannot be changed after the tournament has started.",
                    StatusCodes.Status409Conflict),
            TournamentServiceError.StartDateInPast =>
                Error(ErrorCode.Validation, "Start date cannot be in the past.",
                    StatusCodes.Status400BadRequest),
            TournamentServiceError.CannotRevertToDraft =>
                Error(ErrorCode.TournamentInvalidState,
                    "Cannot return to Draft: some participants have confirmed. Cancel the tournament instead.",
                    StatusCodes.Status400BadRequest),
            TournamentServiceError.ValidationFailed =>
                ValidationFailedWithFields(invalidFields,
                    "Required fields are missing or invalid for a published tournament."),
            TournamentServiceError.Finished =>
                Error(ErrorCode.TournamentInvalidState,
                    "Co-organizers can only be changed before the tournament is finished or cancelled.",
                    StatusCodes.Status400BadRequest),
            TournamentServiceError.CoOrganizerNotFound
                or TournamentServiceError.CoOrganizerIsOrganizer
                or TournamentServiceError.CoOrganizerDuplicate =>
                CoOrganizerFormError(error.Value),
            TournamentServiceError.LadderRequired
                or TournamentServiceError.LadderRefUnknown
                or TournamentServiceError.LadderDivisionOverCap =>
                LadderFormError(error.Value),
            TournamentServiceError.AnnounceTopicInvalid =>
                AnnounceFormError(error.Value),
            _ => StatusCode(StatusCodes.Status500InternalServerError),
        };
    }
}
