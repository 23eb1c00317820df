using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ALDENO.API.Auth;
using ALDENO.API.Extensions;
using ALDENO.API.Models.Rttf;
using ALDENO.API.Models.Responses;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Exceptions;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.Notifications;
using ALDENO.Services.Abstractions;
using ALDENO.Tournaments;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

/// <summary>
/// Manual linking of player profiles with the RTTF ratings registry.
/// </summary>
[Route("rttf")]
[ApiController]
[Authorize]
public class RttfController(
    ILogger<RttfController> _logger,
    IExternalProfileProvider _rttfParser,
    IRttfThrottle _rttfThrottle,
    IRttfRepository _rttfRepository,
    ITournamentRepository _tournamentRepository,
    ITournamentService _tournamentService,
    IPlayerService _playerService,
    AldenoConfiguration _configuration,
    IRoleResolver _roleResolver,
    IEnumerable<INotificationService> _notificationServices) : AldenoControllerBase
{

    /// <summary>
    /// Look up an RTTF profile by its id, without linking it to anyone.
    /// Useful to preview a profile before linking it with POST /rttf/players/{playerId}.
    /// </summary>
    /// <param name="rttfId">RTTF profile id.</param>
    [HttpGet("profile/{rttfId}", Name = "GetRttfProfile")]
    [ProducesResponseType(typeof(RttfProfileResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status502BadGateway)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status503ServiceUnavailable)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<RttfProfileResponse>> GetRttfProfile(int rttfId, CancellationToken cancellationToken = default)
    {
        var (profile, error) = await _rttfParser.TryLoadProfileAsync(rttfId, cancellationToken);
        if (profile is null)
        {
            return await MapLoadErrorAsync(error, rttfId, cancellationToken);
        }

        return RttfProfileResponse.From(profile);
    }

    /// <summary>
    /// Link an RTTF profile to a player. Allowed for the player themselves,
    /// an admin, or an organizer of a tournament the player takes part in.
    /// </summary>
    /// <param name="playerId">Id of the player to link the profile to.</param>
    [HttpPost("players/{playerId}", Name = "LinkRttfProfile")]
    [ProducesResponseType(typeof(PlayerProfileResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [ProducesResponseType(StatusCodes.Status502BadGateway)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status503ServiceUnavailable)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<PlayerProfileResponse>> LinkRttfProfile(
        int playerId,
        [FromBody] LinkRttfRequest request,
        CancellationToken cancellationToken = default)
    {
        var requesterId = GetUserId();

        // Permission is checked before the registry is contacted, so unauthorised callers never
        // spend the RTTF request budget.
        var accessError = await CheckMayLinkAsync(requesterId, playerId, cancellationToken);
        if (accessError is not null)
        {
            return accessError;
        }

        var (profile, error) = await _rttfParser.TryLoadProfileAsync(request.RttfId, cancellationToken);
        if (profile is null)
        {
            return await MapLoadErrorAsync(error, request.RttfId, cancellationToken);
        }

        try
        {
            // The repository enforces the link rules and reports them by exception: an unknown
            // player, a player who already has a confirmed profile, or a profile already linked to
            // someone else.
            await _rttfRepository.LinkRttfProfileAsync(
                playerId,
                profile.Id,
                profile.Name,
                requesterId,
                profile.City,
                profile.BornYear,
                cancellationToken);
        }
        catch (PlayerNotFoundException)
        {
            return Error(ErrorCode.PlayerNotFound, $"Player {playerId} not found.", StatusCodes.Status404NotFound);
        }
        catch (RttfProfileAlreadyConfirmedException)
        {
            return Error(
                ErrorCode.RttfProfileAlreadyConfirmed,
                "This player already has a confirmed RTTF profile. Unlink it first to link a different one.",
                StatusCodes.Status409Conflict);
        }
        catch (RttfProfileConflictException ex)
        {
            return Error(
                ErrorCode.RttfProfileConflict,
                $"RTTF profile {ex.RttfUserId} is already linked to {ex.ConflictingPlayerName} (id {ex.ConflictingPlayerId}).",
                StatusCodes.Status409Conflict);
        }

        // A player linking their own profile is not notified about it; only links made by an admin
        // or organizer trigger a notification.
        if (requesterId != playerId)
        {
            DispatchProfileLinkedNotification(playerId, requesterId);
        }

        // Standings depend on the linked rating, so every change to a link (link, unlink, confirm)
        // refreshes the player's tournaments before the profile is returned.
        await _tournamentService.NotifyPlayerRttfChangedAsync(playerId, cancellationToken);

        // The profile is reloaded after the write so the response reflects the stored link, shaped
        // for what the requester may see.
        return await ReloadProfileAsync(playerId, requesterId, cancellationToken);
    }

    private void DispatchProfileLinkedNotification(int playerId, int linkedByPlayerId)
    {
        // Fire-and-forget: the response does not wait for notifications, and
        // CancellationToken.None keeps a client disconnect from cancelling them. Any failure is
        // only logged, because no caller observes this task.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.WhenAll(_notificationServices.Select(service =>
                    service.NotifyRttfProfileLinkedAsync(playerId, linkedByPlayerId, CancellationToken.None)));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending RTTF profile-linked notifications (fire-and-forget)");
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Remove a previously linked RTTF profile.
    /// A confirmed link can only be removed by the player themselves — the
    /// owner's "this is my profile" claim must not be undone by someone else.
    /// A link that has not been confirmed yet can also be removed by whoever
    /// made it, so a mistaken link can be cleanly undone without waiting for
    /// the player. Admins may always remove a link.
    /// </summary>
    /// <param name="playerId">Id of the player to unlink.</param>
    [HttpDelete("players/{playerId}", Name = "UnlinkRttfProfile")]
    [ProducesResponseType(typeof(PlayerProfileResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<PlayerProfileResponse>> UnlinkRttfProfile(int playerId, CancellationToken cancellationToken = default)
    {
        var requesterId = GetUserId();

        // Only the link fields are needed here, so hands, images, chats and other ratings are
        // not loaded.
        var player = await _playerService.GetPlayerAsync(playerId, includePrivateData: false, includePlayersChats: false,
            includeOtherRatings: false, cancellationToken: cancellationToken);
        // A missing player and a player with no link give the same 404, so this endpoint does not
        // reveal whether the player id exists.
        if (player is null || player.RttfUserId is null)
        {
            return Error(
                ErrorCode.RttfProfileNotFound,
                $"Player {playerId} has no linked RTTF profile.",
                StatusCodes.Status404NotFound);
        }

        var isOwner = requesterId == playerId;
        var isLinker = player.RttfLinkedByPlayerId == requesterId;
        // An unconfirmed link may also be removed by the player who made it; a confirmed one only
        // by the owner. Admins bypass both rules. A link with no recorded linker can still be
        // removed by the owner or an admin.
        var allowed = IsAdmin() ||
            (player.IsRttfProfileConfirmed ? isOwner : isOwner || isLinker);
        if (!allowed)
        {
            return Error(
                ErrorCode.RttfUnlinkForbidden,
                "A confirmed RTTF link can only be removed by the player themselves.",
                StatusCodes.Status403Forbidden);
        }

        await _rttfRepository.UnlinkRttfProfileAsync(playerId, cancellationToken);

        await _tournamentService.NotifyPlayerRttfChangedAsync(playerId, cancellationToken);

        return await ReloadProfileAsync(playerId, requesterId, cancellationToken);
    }

    /// <summary>
    /// Confirm that the player's linked RTTF profile really is them.
    /// Only the player themselves or an admin can confirm. The linked profile
    /// is checked with the RTTF registry before being confirmed.
    /// </summary>
    /// <param name="playerId">Id of the player to confirm.</param>
    [HttpPost("players/{playerId}/confirm", Name = "ConfirmRttfProfile")]
    [ProducesResponseType(typeof(PlayerProfileResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status502BadGateway)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status503ServiceUnavailable)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<PlayerProfileResponse>> ConfirmRttfProfile(int playerId, CancellationToken cancellationToken = default)
    {
        var requesterId = GetUserId();
        // Confirmation is limited to the owner and admins; unlike linking, an organizer may not
        // confirm on the player's behalf.
        if (!IsAdmin() && requesterId != playerId)
        {
            return Error(
                ErrorCode.Forbidden,
                "You can only confirm your own RTTF profile.",
                StatusCodes.Status403Forbidden);
        }

        var player = await _playerService.GetPlayerAsync(playerId, includePrivateData: false, includePlayersChats: false,
            includeOtherRatings: false, cancellationToken: cancellationToken);
        if (player is null || player.RttfUserId is null)
        {
            return Error(
                ErrorCode.RttfProfileNotFound,
                $"Player {playerId} has no linked RTTF profile.",
                StatusCodes.Status404NotFound);
        }

        try
        {
            // The registry check can fail in two handled ways: duplicate profiles that must be
            // merged first, or RTTF rate limiting. Other exceptions propagate to the caller.
            await _rttfParser.CheckConfirmationAsync(player, cancellationToken);
        }
        catch (MergePlayersException)
        {
            return Error(
                ErrorCode.RttfProfileMergeRequired,
                "Confirmation requires merging duplicate profiles with conflicting games. Please contact support.",
                StatusCodes.Status502BadGateway);
        }
        catch (RttfRateLimitedException ex)
        {
            // The exception already carries the wait time, so the throttle is not queried again
            // here.
            return RttfRateLimited(ex.RetryAfter);
        }

        await _tournamentService.NotifyPlayerRttfChangedAsync(playerId, cancellationToken);

        return await ReloadProfileAsync(playerId, requesterId, cancellationToken);
    }

    /// <summary>
    /// Whether the requester may link an RTTF profile to the given player.
    /// Admins and the player themselves always may; an organizer of a
    /// tournament the player takes part in may too, but only once the player has
    /// confirmed participation, unless starting without confirmation is allowed.
    /// </summary>
    private async Task<ObjectResult?> CheckMayLinkAsync(int requesterId, int playerId, CancellationToken cancellationToken)
    {
        // Owners and admins may always link, whatever the tournament state.
        if (requesterId == playerId || IsAdmin())
        {
            return null;
        }

        // With the app-wide "allow starting without player confirmation" switch
        // on, an organizer may link any of their players' profiles; otherwise
        // only a confirmed participant.
        var requireConfirmed = !_configuration.AllowStartWithoutConfirmation;

        if (await _tournamentRepository.IsOrganizerOfPlayerAsync(requesterId, playerId, requireConfirmed, cancellationToken))
        {
            return null;
        }

        // There is an organizer of this player's participation, but the player
        // has not confirmed it yet — say so instead of the generic 403.
        if (requireConfirmed && await _tournamentRepository.IsOrganizerOfPlayerAsync(requesterId, playerId, requireConfirmed: false, cancellationToken))
        {
            return Error(
                ErrorCode.RttfProfileNotConfirmed,
                "The player has not confirmed participation in your tournament yet; an organizer may link an RTTF profile only for a confirmed participant.",
                StatusCodes.Status403Forbidden);
        }

        return Error(
            ErrorCode.RttfLinkForbidden,
            "Only the player, an admin, or an organizer of a tournament the player takes part in may link an RTTF profile.",
            StatusCodes.Status403Forbidden);
    }

    private async Task<ActionResult<PlayerProfileResponse>> ReloadProfileAsync(
        int playerId,
        int requesterId,
        CancellationToken cancellationToken)
    {
        // A full reload this time, since the owner or admin response also needs roles and other
        // ratings.
        var player = await _playerService.GetPlayerAsync(playerId, cancellationToken: cancellationToken);
        if (player is null)
        {
            return Error(ErrorCode.PlayerNotFound, $"Player {playerId} not found.", StatusCodes.Status404NotFound);
        }

        // Anyone who is neither the player nor an admin got here as an organizer-linker, so they
        // receive the reduced linker view rather than the full profile with roles and other
        // ratings.
        if (requesterId != playerId && !IsAdmin())
        {
            return PlayerProfileResponse.ForRttfLinker(player);
        }

        return new PlayerProfileResponse(
            player,
            isSelf: requesterId == playerId,
            roles: _roleResolver.GetRoles(player),
            otherRatings: await _playerService.GetOtherRatingsAsync(playerId, cancellationToken));
    }

    private async Task<ObjectResult> MapLoadErrorAsync(LoadProfileError error, int rttfId, CancellationToken cancellationToken)
    {
        _logger.LogWarning("RTTF profile {id} load failed: {error}", rttfId, error);
        // Rate limiting is handled before the switch because it needs an async lookup of the
        // remaining throttle time to fill the Retry-After header.
        if (error == LoadProfileError.RateLimited)
        {
            var retryAfter = await _rttfThrottle.GetRemainingAsync(RttfConfiguration.Route, cancellationToken);
            return RttfRateLimited(retryAfter);
        }
        return error switch
        {
            LoadProfileError.NotFound or LoadProfileError.NotFoundPopupShown =>
                Error(ErrorCode.RttfProfileNotFound, $"RTTF profile {rttfId} not found.", StatusCodes.Status404NotFound),
            LoadProfileError.ParseFailed =>
                Error(ErrorCode.RttfParseFailed, "Failed to parse the RTTF profile page.", StatusCodes.Status502BadGateway),
            _ => Error(ErrorCode.RttfUnavailable, "RTTF is currently unavailable. Please try again later.", StatusCodes.Status502BadGateway),
        };
    }

    private ObjectResult RttfRateLimited(TimeSpan retryAfter)
    {
        // Retry-After is set on the response as well as mentioned in the message, so clients can
        // back off automatically.
        Response.SetRetryAfter(retryAfter);
        return Error(
            ErrorCode.RttfRateLimited,
            $"RTTF has temporarily limited requests from us. Please try again in {RttfRateLimitedException.ToMinutes(retryAfter)} min.",
            StatusCodes.Status503ServiceUnavailable);
    }
}
