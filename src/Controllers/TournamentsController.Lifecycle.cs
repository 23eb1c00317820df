/*
 * HTTP endpoints for a tournament's lifecycle: cancelling a match's rated game, confirming a
 * reported score, checking an announce topic, creating, starting and cancelling a tournament. Most
 * handlers take the caller's id, load the tournament through the repository and check CanManage
 * before calling the tournament service. The service returns a TournamentServiceError or null, and
 * each handler turns that error into an ErrorCode, a message and an HTTP status. CreateTournament
 * chains the form-error helpers, because each one returns null for errors it doesn't handle.
 * MayLinkChatAsync guards every place where a chat is linked.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    public partial class TournamentsController : AldenoControllerBase
    {
        // POST /tournaments/{tournamentId}/matches/{matchId}/cancel — annuls a match's rated game.
        // Organizer or co-organizer only.
        [HttpPost("{tournamentId}/matches/{matchId}/cancel", Name = "CancelMatch")]
        [ProducesResponseType(typeof(TournamentMatchResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> CancelMatch(int tournamentId, int matchId, CancellationToken cancellationToken = default)
        {
            // The caller's id is used both for the manage check and as the acting player passed to
            // the service.
            int playerId = GetUserId();

            TournamentModel tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
            // The manage decision is made here and passed on; the service turns a false value into
            // NotOrganizer when the action needs it.
            bool canManage = CanManage(tournament, playerId);

            // Admin rights are passed separately from canManage, so the service can treat an admin
            // apart from an organizer.
            var (match, error) = await _tournamentService.CancelMatchAsync(tournamentId, matchId, playerId, canManage, IsAdmin(), cancellationToken);
            if (error != null)
            {
                // Errors the switch does not list fall through to a bare 500.
                return error.Value switch
                {
                    TournamentServiceError.TournamentNotFound => Error(ErrorCode.TournamentNotFound,
                        $"Tournament {tournamentId} not found.", 404),
                    TournamentServiceError.MatchNotFound => Error(ErrorCode.TournamentMatchNotFound,
                        $"Match {matchId} not found.", 404),
                    TournamentServiceError.NotOrganizer => Error(ErrorCode.TournamentForbidden,
                        "Only the organizer or a co-organizer can cancel a game.", 403),
                    TournamentServiceError.NothingToCancel => Error(ErrorCode.TournamentMatchNothingToCancel,
                        "This match has no rated game to cancel.", 400),
                    TournamentServiceError.CorrectionWindowExpired => Error(ErrorCode.TournamentMatchCorrectionWindowExpired,
                        "The correction window has expired: this tournament finished too long ago to cancel a game.", 403),
                    _ => StatusCode(500)
                };
            }

            // The service returns a match whenever it reports no error, so the null-forgiving
            // operator holds on this path.
            return Ok(TournamentMatchResponse.From(match!));
        }

        // POST /tournaments/{tournamentId}/matches/{matchId}/confirm — the opponent confirms a reported result.
        [HttpPost("{tournamentId}/matches/{matchId}/confirm", Name = "ConfirmScore")]
        [ProducesResponseType(typeof(TournamentMatchResponse), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> ConfirmScore(int tournamentId, int matchId, CancellationToken cancellationToken = default)
        {
            int playerId = GetUserId();

            TournamentModel tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
            bool canManage = CanManage(tournament, playerId);

            // canManage lets the service tell an organizer confirming apart from the opponent
            // confirming.
            var (match, error) = await _tournamentService.ConfirmScoreAsync(matchId, tournamentId, playerId, canManage, cancellationToken);
            if (error != null)
            {
                return error.Value switch
                {
                    TournamentServiceError.MatchNotFound => Error(ErrorCode.TournamentMatchNotFound,
                        $"Match {matchId} not found.", 404),
                    TournamentServiceError.AlreadyConfirmed => Error(ErrorCode.TournamentScoreAlreadyConfirmed,
                        "The game was already confirmed.", 400),
                    TournamentServiceError.NotOrganizer => StatusCode(403),
                    TournamentServiceError.NotOpponent => Error(ErrorCode.TournamentInvalidStatus,
                        "The player who submitted the score cannot confirm it — the opponent must.", 403),
                    _ => StatusCode(500)
                };
            }

            return Ok(TournamentMatchResponse.From(match!));
        }

        // May the caller link a tournament to chat chatId: an admin, or a player active in that chat.
        private async Task<bool> MayLinkChatAsync(int chatId, CancellationToken ct)
            => IsAdmin() || await ChatService.IsActiveInChatAsync(GetUserId(), chatId, ct);

        /// <summary>
        /// Shared by CheckAnnounceTopic and CreateTournament, so both refuse a chat link with the
        /// same code and message.
        /// </summary>
        private IActionResult ChatLinkForbidden(int chatId)
            => Error(ErrorCode.TournamentChatLinkForbidden,
                $"Only a player active in chat {chatId} may link a tournament to it.", 403);

        // The chat whose announce topic must be checked after an update: the request's chat when it is given
        // (0 or less unlinks), otherwise the tournament's own. null when there is no chat, or when neither
        // the chat nor the topic changes.
        private static int? NewAnnounceTarget(TournamentModel tournament, UpdateTournamentRequest request)
        {
            // A request with no ChatId keeps the tournament's chat, and 0 or less unlinks it. For
            // example, a ChatId of 0 gives null, so no check runs.
            int? chatId = request.ChatId.HasValue
                ? (request.ChatId > 0 ? request.ChatId : null)
                : tournament.ChatId;
            if (chatId == null)
            {
                return null;
            }

            // A topic id that is null or 0 or less never counts as a change. For example, stored
            // topic 5 and request topic 7 count as changed, while request topic 0 doesn't.
            bool topicChanged = request.AnnounceTopicId is > 0 && request.AnnounceTopicId != tournament.AnnounceTopicId;
            // For example, with the same chat 42 and an unchanged topic, the result is null. A new
            // chat 43, or topic 7 instead of 5 in chat 42, gives the chat id to check.
            return chatId != tournament.ChatId || topicChanged ? chatId : null;
        }

        // POST /tournaments/announce-topic/check — can the bot post announcements into this topic of the chat?
        // 204 when it can; 403 when the caller may not link a tournament to the chat.
        [HttpPost("announce-topic/check", Name = "CheckAnnounceTopic")]
        [EnableRateLimiting("announce-topic")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 429)]
        public async Task<IActionResult> CheckAnnounceTopic([FromBody] CheckAnnounceTopicRequest request, CancellationToken cancellationToken = default)
        {
            // The permission check runs first, so the bot is never asked about a chat the caller
            // may not link to.
            if (!await MayLinkChatAsync(request.ChatId, cancellationToken))
            {
                return ChatLinkForbidden(request.ChatId);
            }

            bool canPost = await _tournamentService.CanPostToAnnounceTopicAsync(request.ChatId, request.TopicId, cancellationToken);
            // AnnounceFormError always returns a result for AnnounceTopicInvalid, so the
            // null-forgiving operator holds here.
            return canPost
                ? NoContent()
                : AnnounceFormError(TournamentServiceError.AnnounceTopicInvalid)!;
        }

        // POST /tournaments — creation. 400 on validation errors; 403 when the caller may not link the chat.
        [HttpPost(Name = "CreateTournament")]
        [ProducesResponseType(typeof(TournamentResponse), 201)]
        [ProducesResponseType(400)]
        [ProducesResponseType(403)]
        public async Task<IActionResult> CreateTournament([FromBody] CreateTournamentRequest request, CancellationToken cancellationToken = default)
        {
            int playerId = GetUserId();

            // Only a positive ChatId is checked. Null, 0 or a negative value creates the
            // tournament without a permission check.
            if (request.ChatId is int chatId && chatId > 0 && !await MayLinkChatAsync(chatId, cancellationToken))
            {
                return ChatLinkForbidden(chatId);
            }

            // The start time is stored in UTC. Its offset is kept apart in minutes, so +03:00 is
            // stored as 180 and the local time can be rebuilt.
            DateTime? startDate = request.StartDate?.UtcDateTime;
            // The past-date check uses the system clock directly.
            if (startDate.HasValue && startDate.Value < DateTime.UtcNow)
            {
                return Error(ErrorCode.InvalidRequest, "Start date cannot be in the past.", 400);
            }

            // A registration deadline after the start is moved back to the start. For example, a
            // start at 10:00 UTC with a deadline of 12:00 becomes a deadline of 10:00. Without a
            // start date, the deadline is kept as given.
            if (request.RegistrationDeadline.HasValue && startDate.HasValue
                && request.RegistrationDeadline.Value > startDate.Value)
            {
                request.RegistrationDeadline = startDate;
            }

            // Every new tournament starts as a Draft with the caller as organizer. Auto-call,
            // ladder balance and ladder tiebreak default to on; even-only and auto-start default
            // to off.
            var tournament = new TournamentModel
            {
                Name = request.Name,
                Description = request.Description,
                TournamentType = request.TournamentType,
                Plan = request.Plan,
                LongRounds = request.LongRounds,
                IsOneDayFormat = request.IsOneDayFormat,
                SetsInMatch = request.SetsInMatch,
                StartDate = startDate,
                StartDateUtcOffsetMinutes = (short?)request.StartDate?.Offset.TotalMinutes,
                RegistrationDeadline = request.RegistrationDeadline,
                Place = request.PlaceAddress,
                VenueId = request.VenueId,
                ChatId = request.ChatId,
                AnnounceTopicId = request.AnnounceTopicId,
                AnnounceRepostAfterMessages = request.AnnounceRepostAfterMessages,
                AnnounceRepostAfterHours = request.AnnounceRepostAfterHours,
                OrganizerId = playerId,
                Access = request.Access,
                MinRating = request.MinRating,
                MaxRating = request.MaxRating,
                OnlyRated = request.OnlyRated,
                OnlyChatMembers = request.OnlyChatMembers,
                MinParticipants = request.MinParticipants,
                MaxParticipants = request.MaxParticipants,
                EntryFeeNote = request.EntryFeeNote,
                ResultInputMode = request.ResultInputMode,
                AutoCallEnabled = request.AutoCallEnabled ?? true,
                WalkoverScore = request.WalkoverScore,
                LadderBalance = request.Ladder?.Balance ?? true,
                LadderTiebreak = request.Ladder?.Tiebreak ?? true,
                LadderEvenOnly = request.Ladder?.EvenOnly ?? false,
                LadderAutoConfirmDays = (byte?)request.Ladder?.AutoConfirmDays,
                LadderAutoStart = request.Ladder?.AutoStart ?? false,
                LadderSeating = request.Ladder?.Seating ?? default,
                SourceTournamentId = request.SourceTournamentId,
                Status = TournamentStatus.Draft,
            };

            // When no co-organizers are given, the list stays null rather than empty.
            List<CoOrganizerInput>? coOrganizers = request.CoOrganizers?
                .Select(c => new CoOrganizerInput(c.PlayerId, c.CanFinish))
                .ToList();

            var (created, error) = await _tournamentService.CreateTournamentAsync(tournament, coOrganizers, cancellationToken);
            if (error != null)
            {
                // Ladder errors are tried first, then announce errors. CoOrganizerFormError ends
                // the chain and gives 500 for anything left unmatched.
                return LadderFormError(error.Value) ?? AnnounceFormError(error.Value) ?? CoOrganizerFormError(error.Value);
            }

            TournamentResponse response = TournamentResponse.From(created!);
            // The 201 response carries a Location header that points to the GetTournament route
            // for the new id.
            return CreatedAtRoute("GetTournament", new { tournamentId = created!.Id }, response);
        }

        /// <summary>
        /// Returning null for every other error lets callers chain this helper with ??.
        /// </summary>
        private IActionResult? AnnounceFormError(TournamentServiceError error) =>
            error switch
            {
                TournamentServiceError.AnnounceTopicInvalid => Error(ErrorCode.TournamentAnnounceTopicInvalid,
                    "The bot cannot post into this topic of the chat: check the topic link and the bot's rights.", 400),
                _ => null
            };

        /// <summary>
        /// LadderOnly and LadderRequired share one message, because either way the ladder settings
        /// and the tournament type don't match.
        /// </summary>
        private IActionResult? LadderFormError(TournamentServiceError error) =>
            error switch
            {
                TournamentServiceError.LadderOnly or TournamentServiceError.LadderRequired => Error(ErrorCode.TournamentLadderMismatch,
                    "Ladder rules and the Players result mode belong to a ladder only.", 400),
                TournamentServiceError.InvalidLadderSetsCount => Error(ErrorCode.TournamentInvalidSetsCount,
                    "A ladder plays 1 to 5 sets.", 400),
                TournamentServiceError.InvalidLadderAutoConfirmDays => Error(ErrorCode.InvalidRequest,
                    "autoConfirmDays: 1, 3 or null.", 400),
                _ => null
            };

        /// <summary>
        /// As the last helper in the chain it returns a result, never null, for any input.
        /// </summary>
        private IActionResult CoOrganizerFormError(TournamentServiceError error) =>
            error switch
            {
                TournamentServiceError.InvalidCoOrganizer or TournamentServiceError.CoOrganizerNotFound or TournamentServiceError.CoOrganizerIsOrganizer
                    or TournamentServiceError.CoOrganizerDuplicate => Error(ErrorCode.TournamentInvalidCoOrganizer,
                    "A co-organizer must be an existing, non-guest player other than the organizer.", 400),
                TournamentServiceError.TooManyCoOrganizers => Error(ErrorCode.TournamentTooManyCoOrganizers,
                    "A tournament can have at most 5 co-organizers.", 400),
                TournamentServiceError.NotCoOrganizer => Error(ErrorCode.TournamentNotCoOrganizer,
                    "This player is not a co-organizer of the tournament.", 400),
                _ => StatusCode(500)
            };

        // POST /tournaments/{tournamentId}/start — launch. Organizer or co-organizer only.
        [HttpPost("{tournamentId}/start", Name = "StartTournament")]
        [ProducesResponseType(typeof(TournamentResponse), 200)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> StartTournament(int tournamentId, [FromBody] StartTournamentRequest request, CancellationToken cancellationToken = default)
        {
            int playerId = GetUserId();

            // Unlike the match endpoints, this one returns 404 before the manage check.
            TournamentModel? tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
            if (tournament is null)
            {
                return Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404);
            }

            if (!CanManage(tournament, playerId))
            {
                return Error(ErrorCode.TournamentForbidden, "Only the organizer or a co-organizer can start.", 403);
            }

            // The service also returns the participant count and the minimum, and only the
            // not-enough error message uses them, for example "3 < 4".
            var (started, error, participantCount, minParticipants) = await _tournamentService.StartTournamentAsync(
                tournamentId, playerId, request.TablesCount, request.TournamentType, request.Schema,
                request.AutoCallEnabled, cancellationToken);
            if (error != null)
            {
                return error.Value switch
                {
                    TournamentServiceError.InvalidStatus => Error(ErrorCode.TournamentInvalidStatus,
                        "Tournament cannot be started in current status.", 400),
                    TournamentServiceError.NotEnoughParticipants => Error(ErrorCode.TournamentNotEnoughParticipants,
                        $"Not enough participants: {participantCount} < {minParticipants}.", 400),
                    TournamentServiceError.ParticipantsNotConfirmed => Error(ErrorCode.TournamentParticipantsNotConfirmed,
                        "All participants must confirm their participation before the tournament can be started.", 400),
                    TournamentServiceError.RatingRequirementsNotMet => Error(ErrorCode.TournamentRatingRequirementsNotMet,
                        "One or more participants do not meet the tournament's rating requirements.", 400),
                    TournamentServiceError.LadderOnly or TournamentServiceError.LadderRequired => Error(ErrorCode.TournamentLadderMismatch,
                        "A ladder starts via POST /tournaments/{id}/ladder/start.", 400),
                    _ => StatusCode(500)
                };
            }

            return Ok(TournamentResponse.From(started!));
        }

        // POST /tournaments/{tournamentId}/cancel — annuls the tournament. Organizer or co-organizer only.
        [HttpPost("{tournamentId}/cancel", Name = "CancelTournament")]
        [ProducesResponseType(204)]
        [ProducesResponseType(403)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> CancelTournament(int tournamentId, [FromQuery] bool registerCompleted = false, CancellationToken cancellationToken = default)
        {
            int playerId = GetUserId();

            // A missing tournament gets 404 before the manage check.
            TournamentModel? tournament = await _tournamentRepository.GetTournamentAsync(tournamentId, cancellationToken: cancellationToken);
            if (tournament is null)
            {
                return Error(ErrorCode.TournamentNotFound, $"Tournament {tournamentId} not found.", 404);
            }

            if (!CanManage(tournament, playerId))
            {
                return Error(ErrorCode.TournamentForbidden, "Only the organizer or a co-organizer can cancel.", 403);
            }

            // registerCompleted comes from the query string, defaults to false and is passed to
            // the service unchanged.
            TournamentServiceError? error = await _tournamentService.CancelTournamentAsync(tournamentId, playerId, registerCompleted, cancellationToken);
            if (error != null)
            {
                // Both refusals use TournamentInvalidStatus. The message tells a finished or
                // cancelled tournament apart from a running ladder, which has to be finished
                // instead.
                return error.Value switch
                {
                    TournamentServiceError.AlreadyFinished => Error(ErrorCode.TournamentInvalidStatus,
                        "Tournament is already finished or cancelled.", 400),
                    TournamentServiceError.InvalidStatus => Error(ErrorCode.TournamentInvalidStatus,
                        "A running ladder cannot be cancelled — finish it instead.", 400),
                    _ => StatusCode(500)
                };
            }

            // A successful cancel returns 204 with no body.
            return NoContent();
        }
    }
}
