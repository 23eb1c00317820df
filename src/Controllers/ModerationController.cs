/*
 * Exposes the chat moderation endpoints: the report queue, rulings and their reversal, the
 * decision journal, active bans and each moderator's own settings. The class-level policy covers
 * every action. Each action passes the calling user's id (from GetUserId) and the request data to
 * IModerationService, then shapes what comes back into response models. Failures come back from
 * the service as a ModerationError. AlreadyDecided turns a conflict into a detailed 409, and
 * MapError turns every other error into a status code. Beyond the injected service, configuration
 * and clock, no state is held between calls.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// The moderation decisions, for those allowed to moderate the chat.
    /// </summary>
    [Route("Moderation")]
    [ApiController]
    [Authorize(Policy = "ChatModeration")]
    public class ModerationController : AldenoControllerBase
    {
        /// <summary>The most of the decisions one page of the journal gives back.</summary>
        private const int MaxJournalPage = 100;

        /// <summary>
        /// The service that makes every decision and lookup; the controller only validates the
        /// request's shape and translates results.
        /// </summary>
        private readonly IModerationService _moderation;
        private readonly AldenoConfiguration _configuration;
        /// <summary>
        /// The clock is read only in GetModerationQueue, once per request.
        /// </summary>
        private readonly TimeProvider _timeProvider;

        public ModerationController(IModerationService _moderation, AldenoConfiguration _configuration, TimeProvider _timeProvider)
        {
            // The constructor parameters share the fields' names, so `this.` is needed to assign
            // the fields rather than the parameters themselves.
            this._moderation = _moderation;
            this._configuration = _configuration;
            this._timeProvider = _timeProvider;
        }

        /// <summary>
        /// The queue of the reports that need a moderator.
        /// </summary>
        [HttpGet("reports", Name = "GetModerationQueue")]
        [ProducesResponseType(typeof(List<ModerationQueueItemResponse>), 200)]
        public async Task<List<ModerationQueueItemResponse>> GetModerationQueue(CancellationToken cancellationToken = default)
        {
            // Reading the time once before mapping means every queue item is built against the
            // same instant, rather than each item seeing a slightly later clock.
            DateTime now = _timeProvider.GetUtcNow().UtcDateTime;
            var queue = await _moderation.GetQueueAsync(cancellationToken);
            // Each item gets that instant and the deployment's ReportsAutoHideReporters value; the
            // response model decides how to use them.
            return queue.Select(i => new ModerationQueueItemResponse(i, now, _configuration.ReportsAutoHideReporters))
                        .ToList();
        }

        /// <summary>
        /// One ruling - a warning, a chat ban, or a message being removed.
        /// </summary>
        /// <remarks>
        /// `purge` defaults to a message for a chat ban, and to nothing for the rest. `term` is only of a chat ban.
        /// </remarks>
        [HttpPost("decisions", Name = "Decide")]
        [ProducesResponseType(typeof(ModerationDecisionResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 409)]
        [ProducesResponseType(typeof(ErrorResponse), 422)]
        public async Task<ActionResult<ModerationDecisionResponse>> Decide([FromBody] ModerationDecisionRequest request, CancellationToken cancellationToken = default)
        {
            // A term that cannot be turned into a TimeSpan is rejected with 422 before the service
            // is called. A null term is not an error here and passes on to the service.
            if (!request.TryGetTerm(out TimeSpan? term))
                return Error(ErrorCode.InvalidArgument, "term must be a number of days like \"7d\"", 422);

            // An explicit purge always wins. If it is omitted, a ChatBan defaults to Message and
            // any other action to NoMessage. For example, a ChatBan with no purge gets Message.
            ModerationPurge purge = request.Purge ?? (request.Action == ModerationAction.ChatBan
                                                          ? ModerationPurge.Message
                                                          : ModerationPurge.NoMessage);
            // A Manual source is stored as Admin; any other source passes through unchanged.
            DecisionSource source = request.Source == DecisionSource.Manual ? DecisionSource.Admin : request.Source;

            // Trimming means the service checks the comment without its surrounding whitespace,
            // such as for OtherNeedsComment. A null comment stays null instead of becoming an
            // empty string.
            var draft = new DecisionDraft(request.TargetPlayerId, request.Action, request.Reason, request.Comment?.Trim(), term, purge, request.MessageId, source);
            DecisionOutcome outcome = await _moderation.DecideAsync(GetUserId(), draft, cancellationToken);

            // Conflict must be handled before MapError. MapError has no arm for it, so it would
            // otherwise fall through to a 500.
            if (outcome.Error == ModerationError.Conflict)
                return AlreadyDecided(outcome);

            if (outcome.Error != ModerationError.None)
                return MapError(outcome.Error);

            // Reaching this line means the outcome has no error, so Decision is taken to be set;
            // the number of reports closed is returned with it.
            return new ModerationDecisionResponse(outcome.Decision!, outcome.ReportsClosed);
        }

        /// <summary>
        /// Undo one decision.
        /// </summary>
        /// <remarks>
        /// A decision that was reverted already, or one that lifted a ban, cannot be reverted.
        /// </remarks>
        [HttpPost("decisions/{decisionId}/revert", Name = "RevertDecision")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ProducesResponseType(typeof(ErrorResponse), 409)]
        public async Task<IActionResult> RevertDecision(int decisionId, CancellationToken cancellationToken = default)
        {
            ModerationError error = await _moderation.RevertAsync(GetUserId(), decisionId, cancellationToken);
            // A successful revert answers 204 with no body.
            return error == ModerationError.None ? NoContent() : MapError(error);
        }

        /// <summary>The decisions - the journal; page with `before`.</summary>
        [HttpGet("decisions", Name = "GetDecisions")]
        [ProducesResponseType(typeof(List<ModerationDecisionResponse>), 200)]
        public async Task<List<ModerationDecisionResponse>> GetDecisions([FromQuery] int? before = null, [FromQuery] int take = 50, CancellationToken cancellationToken = default)
        {
            // The page size is clamped to 1..100. A take of 0 becomes 1, 500 becomes 100, and the
            // default of 50 is unchanged. A null `before` is passed as is to the service.
            var page = await _moderation.GetJournalAsync(before, Math.Clamp(take, 1, MaxJournalPage), cancellationToken);
            // Each journal entry is a pair whose two parts go straight into the response
            // constructor.
            return page.Select(p => new ModerationDecisionResponse(p.Item1, p.Item2)).ToList();
        }

        /// <summary>The chat bans in force.</summary>
        [HttpGet("bans", Name = "GetBans")]
        [ProducesResponseType(typeof(List<PlayerBanResponse>), 200)]
        public async Task<List<PlayerBanResponse>> GetBans(CancellationToken cancellationToken = default)
        {
            var bans = await _moderation.GetActiveBansAsync(cancellationToken);
            return bans.Select(b => new PlayerBanResponse(b)).ToList();
        }

        /// <summary>Lift a player's chat ban - the `scope` says which one.</summary>
        [HttpDelete("bans/{playerId}", Name = "LiftBan")]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        public async Task<IActionResult> LiftBan(int playerId, [FromQuery] BanScope scope = BanScope.Both, CancellationToken cancellationToken = default)
        {
            // When the query names no scope, BanScope.Both is used.
            ModerationError error = await _moderation.LiftBanAsync(GetUserId(), playerId, scope, cancellationToken);
            return error == ModerationError.None ? NoContent() : MapError(error);
        }

        /// <summary>My moderation settings, together with the deployment's auto-hide rule.</summary>
        [HttpGet("settings", Name = "GetModerationSettings")]
        [ProducesResponseType(typeof(ModerationSettingsResponse), 200)]
        public async Task<ModerationSettingsResponse> GetModerationSettings(CancellationToken cancellationToken = default)
        {
            ModeratorSettingsModel settings = await _moderation.GetSettingsAsync(GetUserId(), cancellationToken);
            // The per-user settings are returned together with the deployment-wide auto-hide
            // value, so one call gives the client both.
            return new ModerationSettingsResponse(settings, _configuration.ReportsAutoHideReporters);
        }

        /// <summary>Switch my Telegram notification.</summary>
        [HttpPut("settings", Name = "SetModerationSettings")]
        [ProducesResponseType(typeof(ModerationSettingsResponse), 200)]
        public async Task<ModerationSettingsResponse> SetModerationSettings([FromBody] ModerationSettingsRequest request, CancellationToken cancellationToken = default)
        {
            // Only the Telegram notification flag is written. The reply is built the same way as
            // GetModerationSettings.
            ModeratorSettingsModel settings = await _moderation.SetSettingsAsync(GetUserId(), request.TelegramNotify, cancellationToken);
            return new ModerationSettingsResponse(settings, _configuration.ReportsAutoHideReporters);
        }

        private ObjectResult AlreadyDecided(DecisionOutcome outcome)
        {
            // The message covers both conflict causes; the extensions added below tell which one
            // applied.
            var result = Error(ErrorCode.ModerationDecisionConflict, "Another moderator decided first, or an equal or wider ban is in force.", 409);
            // This cast relies on Error putting an ErrorResponse in Value. Extensions is changed
            // in place, so the returned result carries the additions.
            var response = (ErrorResponse)result.Value!;
            // The existing decision and the existing ban are checked separately, so the response
            // may carry both, either or neither.
            if (outcome.Existing != null)
                response.Extensions["existing"] = new ModerationDecisionResponse(outcome.Existing);

            if (outcome.ExistingBan != null)
            {
                // The stored ban is converted to a PlayerBan first and then to the chat ban
                // response. "decidedBy" names the ban's creator, not the caller.
                response.Extensions["existingBan"] = ChatBanResponse.From(ALDENO.Messages.PlayerBan.From(outcome.ExistingBan));
                response.Extensions["decidedBy"] = new PlayerResponse(outcome.ExistingBan.CreatedBy);
            }

            return result;
        }

        private ObjectResult MapError(ModerationError error)
        {
            // Known errors map to 404, 409 or 422. Any other value, including Conflict and None,
            // falls to a 500 whose message is the enum name.
            return error switch
            {
                ModerationError.PlayerNotFound => Error(ErrorCode.PlayerNotFound, "Player not found", 404),
                ModerationError.MessageNotFound => Error(ErrorCode.ChatMessageNotFound, "The message does not exist, or is not this player's", 404),
                ModerationError.OtherNeedsComment => Error(ErrorCode.ModerationActionReasonInvalid, "The reason \"Other\" needs a comment", 422),
                ModerationError.BanNeedsReason => Error(ErrorCode.InvalidArgument, "A ban needs a reason", 422),
                ModerationError.BadCombination => Error(ErrorCode.InvalidArgument, "A term goes with a chat ban only, a purge not with \"no violation\", and the \"message\" purge needs a message", 422),
                ModerationError.DecisionNotFound => Error(ErrorCode.ModerationDecisionNotFound, "Decision not found", 404),
                ModerationError.NotRevertable => Error(ErrorCode.ModerationDecisionNotRevertable, "The decision was reverted already, or is a lifted ban", 409),
                ModerationError.NoBanToLift => Error(ErrorCode.PlayerNotBanned, "The player has no active ban of that scope", 404),
                _ => Error(ErrorCode.InternalServerError, error.ToString(), 500),
            };
        }
    }
}
