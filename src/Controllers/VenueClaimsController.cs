/*
 * Lets holders of the VenueModeration policy review venue claims: list them grouped by claim,
 * resolve one, and read or add thread notes. Resolving hands the decision, the moderator's id and
 * their global venue role to IVenueService. On success it sends Telegram DMs to the claimant, to
 * the previous owner when ownership moved, and to each representative removed. It then reloads the
 * claim's notes to build the response. Notification failures are logged and swallowed, so a
 * resolved claim still returns 200 even when no message gets through. SendDmAsync silently skips
 * players with no Telegram id or who disallow private messages.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Telegram.Bot;
using ALDENO.API.Models.Venues;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;
using ALDENO.Venues;

namespace ALDENO.API.Controllers;

/// <summary>
/// Venue-claim moderation: view the queue and approve/reject.
/// </summary>
[Route("venue-claims")]
[ApiController]
[Authorize(Policy = "VenueModeration")]
public class VenueClaimsController : AldenoControllerBase
{
    private readonly IVenueService _venueService;
    private readonly IPlayerService _playerService;
    /// <summary>
    /// Used only as an argument to SafeRespondPersonalMessage when sending DMs.
    /// </summary>
    private readonly IDbService _database;
    /// <summary>
    /// Used only by SendDmAsync; every outgoing message in this controller goes through that one
    /// method.
    /// </summary>
    private readonly ITelegramBotClient _botClient;
    private readonly ILogger<VenueClaimsController> _logger;

    public VenueClaimsController(
        IVenueService _venueService,
        IPlayerService _playerService,
        IDbService _database,
        ITelegramBotClient _botClient,
        ILogger<VenueClaimsController> _logger)
    {
        this._venueService = _venueService;
        this._playerService = _playerService;
        this._database = _database;
        this._botClient = _botClient;
        this._logger = _logger;
    }

    /// <summary>
    /// The moderation queue, grouped by claim. Default filter: pending groups.
    /// </summary>
    [HttpGet(Name = nameof(GetClaims))]
    [ProducesResponseType(typeof(VenueClaimsPageResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueClaimsPageResponse>> GetClaims(
        VenueClaimStatus status = VenueClaimStatus.Pending,
        VenueClaimOriginFilter originFilter = VenueClaimOriginFilter.All,
        CancellationToken cancellationToken = default)
    {
        // With no query parameters this returns pending claims from all origins.
        var groups = await _venueService.GetClaimGroupsAsync(status, originFilter, cancellationToken);
        return Ok(VenueClaimsPageResponse.From(groups));
    }

    /// <summary>
    /// Approve or reject a claim. An optional <c>userMessage</c> is DMed to the claimant.
    /// </summary>
    [HttpPost("{claimId}/resolve", Name = nameof(ResolveClaim))]
    [ProducesResponseType(typeof(VenueClaimItem), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueClaimItem>> ResolveClaim(
        int claimId,
        ResolveVenueClaimRequest request,
        CancellationToken cancellationToken = default)
    {
        var input = new ResolveClaimInput(request.Approve, request.ReasonCode, request.UserMessage, request.InternalNote);
        // The service receives the moderator's global role alongside their id and decides
        // permission and outcome itself.
        var result = await _venueService.ResolveClaimAsync(claimId, input, GetUserId(), GetVenueGlobalRole(), cancellationToken);
        if (!result.Ok)
        {
            // On failure no notifications are sent and notes are not read.
            return MapError(result.Error);
        }

        // The `!` relies on Claim being set whenever Ok is true.
        var claim = result.Claim!;
        // The previous owner is passed only when OwnershipTransferred is true, so a
        // PreviousOwnerId on a non-transferring result triggers no owner DM.
        await NotifyClaimantOfDecisionAsync(claim, request, result.OwnershipTransferred ? result.PreviousOwnerId : null, cancellationToken);
        // A null list becomes empty, so the loop sends nothing.
        await NotifyRemovedRepresentativesAsync(claim, result.RemovedRepresentativeIds ?? Array.Empty<int>(), cancellationToken);

        // Notes are read after the decision, and the last element becomes lastNote. Example: three
        // notes give lastNote = notes[2] and count 3; none gives null and 0.
        var notes = await _venueService.GetClaimNotesAsync(claimId, cancellationToken);
        var lastNote = notes.Count > 0 ? notes[^1] : null;
        return Ok(VenueClaimItem.From(new VenueClaimData(claim, lastNote, notes.Count)));
    }

    /// <summary>
    /// Claim-thread notes.
    /// </summary>
    [HttpGet("{claimId}/notes", Name = nameof(GetClaimNotes))]
    [ProducesResponseType(typeof(List<VenueClaimNoteItem>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<List<VenueClaimNoteItem>>> GetClaimNotes(
        int claimId,
        CancellationToken cancellationToken = default)
    {
        var notes = await _venueService.GetClaimNotesAsync(claimId, cancellationToken);
        return Ok(notes.Select(VenueClaimNoteItem.From).ToList());
    }

    /// <summary>
    /// Add a claim-thread note (moderator side).
    /// </summary>
    [HttpPost("{claimId}/notes", Name = nameof(AddClaimNote))]
    [ProducesResponseType(typeof(VenueClaimNoteItem), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueClaimNoteItem>> AddClaimNote(
        int claimId,
        AddVenueClaimNoteRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null return is reported as NoteNotFound rather than as a failure to add.
        var note = await _venueService.AddClaimNoteAsync(claimId, request.Text, GetUserId(), cancellationToken);
        return note == null
            ? MapError(VenueServiceError.NoteNotFound)
            : Ok(VenueClaimNoteItem.From(note));
    }

    /// <summary>
    /// DMs the claimant the approve/reject decision (including any user message),
    /// and tells the previous owner when ownership has transferred. Best-effort: failures
    /// are logged and swallowed.
    /// </summary>
    private async Task NotifyClaimantOfDecisionAsync(
        VenueClaimModel claim,
        ResolveVenueClaimRequest request,
        int? previousOwnerId,
        CancellationToken cancellationToken)
    {
        // One try covers the whole method, so if the claimant's DM throws, the previous owner is
        // not notified either.
        try
        {
            // The venue name is HTML-encoded before it is inserted into the translated template,
            // like the user message below, so characters such as < and & reach the recipient as
            // text.
            var venueName = WebUtility.HtmlEncode(claim.Venue.Name);
            var claimantPlayer = claim.User;
            // Each recipient gets the text in their own translation; the previous owner's is
            // looked up separately below.
            var claimantTranslation = claimantPlayer.GetTranslation();
            var message = request.Approve
                ? string.Format(claimantTranslation.Telegram_VenueClaim_Approved, venueName)
                : string.Format(claimantTranslation.Telegram_VenueClaim_Rejected, venueName);
            // A null or whitespace-only message adds nothing. Otherwise it is trimmed and appended
            // after a blank line, e.g. "  see rules " becomes "\n\nsee rules".
            var userMessage = string.IsNullOrWhiteSpace(request.UserMessage) ? null : WebUtility.HtmlEncode(request.UserMessage.Trim());
            if (userMessage != null)
            {
                message = $"{message}\n\n{userMessage}";
            }

            await SendDmAsync(claimantPlayer, message, cancellationToken);

            if (previousOwnerId != null)
            {
                // The owner is loaded fresh by id; if no player is found, that notification is
                // skipped without error.
                var previousOwner = await _playerService.GetPlayerAsync(previousOwnerId.Value, false, false, false, cancellationToken);
                if (previousOwner != null)
                {
                    var ownerTranslation = previousOwner.GetTranslation();
                    await SendDmAsync(previousOwner,
                        string.Format(ownerTranslation.Telegram_VenueClaim_OwnershipTransferred, venueName),
                        cancellationToken);
                }
            }
        }
        catch (Exception e)
        {
            // Logged as a warning and not rethrown, so the resolve request still succeeds.
            _logger.LogWarning(e, "Failed to notify claimant of venue-claim decision for claim {ClaimId}.", claim.Id);
        }
    }

    private async Task NotifyRemovedRepresentativesAsync(
        VenueClaimModel claim,
        IReadOnlyList<int> removedIds,
        CancellationToken cancellationToken)
    {
        // Each id has its own try, so one failed lookup or send doesn't stop the rest. A
        // duplicated id is messaged twice.
        foreach (var playerId in removedIds)
        {
            try
            {
                var representative = await _playerService.GetPlayerAsync(playerId, false, false, false, cancellationToken);
                if (representative == null)
                {
                    continue;
                }

                // The venue name is encoded here as in the claimant message.
                var message = string.Format(representative.GetTranslation().Telegram_VenueRepresentative_Removed, WebUtility.HtmlEncode(claim.Venue.Name));
                await SendDmAsync(representative, message, cancellationToken);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Failed to notify removed representative {PlayerId} of venue {VenueId}.", playerId, claim.VenueId);
            }
        }
    }

    private async Task SendDmAsync(PlayerModel? player, string text, CancellationToken cancellationToken)
    {
        // The pattern both binds telegramUserId and rejects a null player or a null Telegram id.
        // Together with the IsPMAllowed check, every skip returns quietly with nothing logged.
        if (player?.TelegramUserId is not long telegramUserId || !player.IsPMAllowed)
        {
            return;
        }

        // Delivery is delegated to the shared bot extension, which receives the logger and
        // database.
        await _botClient.SafeRespondPersonalMessage(_logger, _database, telegramUserId, text, cancellationToken);
    }
}
