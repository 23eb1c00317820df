/*
 * Exposes HTTP endpoints under a venue route for listing, adding, updating and removing venue
 * representatives, and for listing and resolving representative claims. Each action passes the
 * caller's id to the venue service, and data-changing actions also pass the venue global role. Any
 * service error becomes a response through MapError; otherwise the result is mapped to a response
 * model. After a successful add, a removal of someone other than the caller, or a claim
 * resolution, the affected player gets a Telegram private message in their own translation.
 * Exceptions inside the message-building and sending step are logged as warnings instead of
 * failing the request.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Telegram.Bot;
using ALDENO.API.Models.Venues;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;
using ALDENO.Venues;

namespace ALDENO.API.Controllers;

/// <summary>
/// The venueId route value is bound into every action, and the Authorize attribute means every
/// endpoint requires an authenticated caller.
/// </summary>
[Route("venues/{venueId}")]
[ApiController]
[Authorize]
public class VenueRepresentativesController : AldenoControllerBase
{
    private readonly IVenueService _venueService;
    private readonly IPlayerService _playerService;
    /// <summary>
    /// Used only when sending notifications, where it is passed to SafeRespondPersonalMessage
    /// together with the bot client and logger.
    /// </summary>
    private readonly IDbService _database;
    private readonly ITelegramBotClient _botClient;
    private readonly ILogger<VenueRepresentativesController> _logger;

    public VenueRepresentativesController(IVenueService _venueService, IPlayerService _playerService,
        IDbService _database, ITelegramBotClient _botClient, ILogger<VenueRepresentativesController> _logger)
    {
        this._venueService = _venueService;
        this._playerService = _playerService;
        this._database = _database;
        this._botClient = _botClient;
        this._logger = _logger;
    }

    [HttpGet("representatives", Name = "GetRepresentatives")]
    [ProducesResponseType(typeof(List<VenueRepresentativeResponse>), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ALDENO.Types.ApiResponses.ErrorResponse))]
    public async Task<ActionResult<List<VenueRepresentativeResponse>>> GetRepresentatives(int venueId,
        CancellationToken cancellationToken = default)
    {
        // The service decides access from the caller's id, and reps is only read when the returned
        // error is None.
        var (error, reps) = await _venueService.GetRepresentativesAsync(venueId, GetUserId(), cancellationToken);
        if (error != VenueServiceError.None)
            return MapError(error);
        return reps.Select(VenueRepresentativeResponse.From).ToList();
    }

    [HttpPost("representatives", Name = "AddRepresentative")]
    [ProducesResponseType(typeof(VenueRepresentativeResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    [ProducesErrorResponseType(typeof(ALDENO.Types.ApiResponses.ErrorResponse))]
    public async Task<ActionResult<VenueRepresentativeResponse>> AddRepresentative(int venueId,
        [FromBody] AddVenueRepresentativeRequest request, CancellationToken cancellationToken = default)
    {
        // The raw permission list from the request is converted before the call, so the service
        // receives a VenueRepresentativePermissionList rather than the request's form.
        var result = await _venueService.AddRepresentativeAsync(venueId, request.PlayerId,
            VenueRepresentativePermissionList.FromList(request.Permissions), GetUserId(), GetVenueGlobalRole(),
            cancellationToken);
        if (!result.Ok)
            return MapError(result.Error);

        // Ok being true is taken to mean Representative is set. Notification runs only after the
        // service succeeded, so a rejected add sends no message.
        var representative = result.Representative!;
        // This overload looks the venue up by id only to get its name; if no venue is found, no
        // message is sent.
        await NotifyAsync(representative.Player, venueId, t => t.Telegram_VenueRepresentative_Added, cancellationToken);
        return VenueRepresentativeResponse.From(representative);
    }

    [HttpPut("representatives/{playerId}", Name = "UpdateRepresentative")]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ALDENO.Types.ApiResponses.ErrorResponse))]
    public async Task<IActionResult> UpdateRepresentative(int venueId, int playerId,
        [FromBody] UpdateVenueRepresentativeRequest request, CancellationToken cancellationToken = default)
    {
        var error = await _venueService.UpdateRepresentativeAsync(venueId, playerId,
            VenueRepresentativePermissionList.FromList(request.Permissions), GetUserId(), GetVenueGlobalRole(),
            cancellationToken);
        // A successful update returns 204 with no body. The updated player is not notified.
        return error != VenueServiceError.None ? MapError(error) : NoContent();
    }

    [HttpDelete("representatives/{playerId}", Name = "RemoveRepresentative")]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ALDENO.Types.ApiResponses.ErrorResponse))]
    public async Task<IActionResult> RemoveRepresentative(int venueId, int playerId,
        CancellationToken cancellationToken = default)
    {
        var callerId = GetUserId();
        var error = await _venueService.RemoveRepresentativeAsync(venueId, playerId, callerId, GetVenueGlobalRole(),
            cancellationToken);
        if (error != VenueServiceError.None)
            return MapError(error);

        // A caller who removes themselves gets no message; only removal of another player triggers
        // one.
        if (playerId != callerId)
        {
            // The player is loaded here because the remove call returns only an error code. A null
            // result is passed on, and NotifyAsync then skips sending.
            var player = await _playerService.GetPlayerAsync(playerId, false, false, false, cancellationToken);
            await NotifyAsync(player, venueId, t => t.Telegram_VenueRepresentative_Removed, cancellationToken);
        }

        return NoContent();
    }

    [HttpGet("representative-claims", Name = "GetRepresentativeClaims")]
    [ProducesResponseType(typeof(List<VenueRepresentativeClaimItem>), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ALDENO.Types.ApiResponses.ErrorResponse))]
    public async Task<ActionResult<List<VenueRepresentativeClaimItem>>> GetRepresentativeClaims(int venueId,
        CancellationToken cancellationToken = default)
    {
        var (error, claims) = await _venueService.GetRepresentativeClaimsAsync(venueId, GetUserId(), cancellationToken);
        if (error != VenueServiceError.None)
            return MapError(error);
        return claims.Select(VenueRepresentativeClaimItem.From).ToList();
    }

    [HttpPost("representative-claims/{claimId}/resolve", Name = "ResolveRepresentativeClaim")]
    [ProducesResponseType(typeof(VenueRepresentativeClaimItem), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    [ProducesErrorResponseType(typeof(ALDENO.Types.ApiResponses.ErrorResponse))]
    public async Task<ActionResult<VenueRepresentativeClaimItem>> ResolveRepresentativeClaim(int venueId, int claimId,
        [FromBody] ResolveRepresentativeClaimRequest request, CancellationToken cancellationToken = default)
    {
        var result = await _venueService.ResolveRepresentativeClaimAsync(venueId, claimId, request.Approve,
            request.UserMessage, GetUserId(), GetVenueGlobalRole(), cancellationToken);
        if (!result.Ok)
            return MapError(result.Error);

        var claim = result.Claim!;
        // Empty or whitespace-only messages become null, so nothing is appended. Other messages
        // are trimmed and HTML-encoded, the same way the venue name is encoded in the template.
        var userMessage = string.IsNullOrWhiteSpace(request.UserMessage) ? null : WebUtility.HtmlEncode(request.UserMessage.Trim());
        // The claim already carries its venue, so the name-based overload is used and no extra
        // venue lookup happens. Approve selects between the approved and rejected templates.
        await NotifyAsync(claim.User, claim.Venue.Name,
            t => request.Approve ? t.Telegram_VenueClaim_Approved : t.Telegram_VenueClaim_Rejected,
            cancellationToken, userMessage);
        return VenueRepresentativeClaimItem.From(claim);
    }

    private async Task NotifyAsync(ALDENO.DataProviders.Models.PlayerModel player, int venueId,
        Func<TranslationBase, string> template, CancellationToken cancellationToken)
    {
        // The venue is fetched only for its name; a missing venue ends the method silently.
        var venue = await _venueService.GetVenueAsync(venueId, false, false, null, false, cancellationToken);
        if (venue is not null)
            await NotifyAsync(player, venue.Name, template, cancellationToken);
    }

    private async Task NotifyAsync(ALDENO.DataProviders.Models.PlayerModel player, string venueName,
        Func<TranslationBase, string> template, CancellationToken cancellationToken, string? message = null)
    {
        try
        {
            // Returns without sending when the player is null, has no Telegram user id, or has not
            // allowed private messages. The pattern also captures the id for the send call below.
            if (player?.TelegramUserId is not { } telegramUserId || !player.IsPMAllowed)
                return;

            // The template is taken from the player's own translation, and its {0} placeholder
            // gets the encoded venue name. For example, "Added to {0}" with venue "A&B" yields
            // "Added to A&amp;B".
            var text = string.Format(template(player.GetTranslation()), WebUtility.HtmlEncode(venueName));
            // The optional resolver message is appended after a blank line.
            if (message is not null)
                text += "\n\n" + message;

            await _botClient.SafeRespondPersonalMessage(_logger, _database, telegramUserId, text, cancellationToken);
        }
        catch (Exception ex)
        {
            // player may be null here, so the id is read with a null-conditional access.
            _logger.LogWarning(ex, "Failed to notify player {PlayerId} about a venue representative change.",
                player?.Id);
        }
    }
}
