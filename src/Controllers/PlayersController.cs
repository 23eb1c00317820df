using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Net;
using ALDENO.API.Auth;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Player management
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    public class PlayersController : AldenoControllerBase
    {
        private readonly ILogger<PlayersController> _logger;
        private readonly IPlayerService _playerService;
        private readonly IAccountService _accountService;

        ///<inheritdoc cref="PlayersController"/>
        public PlayersController(ILogger<PlayersController> _logger,
            IPlayerService _playerService,
            IAccountService _accountService)
        {
            this._logger = _logger;
            this._playerService = _playerService;
            this._accountService = _accountService;
        }

        /// <summary>
        /// Get Player info
        /// </summary>
        /// <param name="playerId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        /// <response code="404">Player id not found</response>
        [HttpGet("{playerId}", Name = nameof(GetPlayer))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        [AllowAnonymous]
        public async Task<ActionResult<PlayerResponse>> GetPlayer(
            int playerId,
            CancellationToken cancellationToken = default)
        {
            // These are positional flags in the same order GetPlayerProfile names them: private
            // data on, chats off, and the fourth flag on.
            var player = await _playerService.GetPlayerAsync(playerId, true, false, true, cancellationToken);
            if (player is null)
            {
                return Error(ErrorCode.PlayerNotFound, "Player not found", (int)HttpStatusCode.NotFound);
            }
            return new PlayerResponse(player);
        }

        /// <summary>
        /// Get player profile info
        /// </summary>
        /// <param name="playerId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        /// <response code="401">Unauthorized</response>
        /// <response code="403">Only admins can obtain someone else's full profile</response>
        /// <response code="404">Player id not found</response>
        [HttpGet("profile", Name = nameof(GetPlayerProfile))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.Unauthorized)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesResponseType((int)HttpStatusCode.Forbidden)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<ActionResult<PlayerProfileResponse>> GetPlayerProfile(
            int? playerId = default,//client will sent it empty when needs full profile, even if it is anonymous one
            CancellationToken cancellationToken = default)
        {
            // The id of the signed-in caller, used both as the default target and for the
            // ownership check.
            var userId = GetUserId();
            // A missing playerId means the caller's own profile, so a client that sends no id
            // always gets its own full profile.
            playerId ??= userId;
            // A non-admin may read only their own full profile, because it includes private data
            // and chats.
            if (!IsAdmin() && userId != playerId)
            {
                return Error(ErrorCode.NotEnoughRights,
                    "Only admins can obtain someone else's full profile",
                    (int)HttpStatusCode.Forbidden);
            }
            // Value cannot throw here, because the line above fills a null playerId with the
            // caller's id.
            var player = await _playerService.GetPlayerAsync(playerId.Value,
                includePrivateData: true,
                includePlayersChats: true,
                true,
                cancellationToken);
            if (player is null)
            {
                var error = $"Player id {playerId} not found";
                _logger.LogError("{method}: {error}", nameof(GetPlayerProfile), error);
                // A token whose own user no longer exists is an auth failure, not a lookup miss.
                // Returning 401 here tells the client to sign in again instead of showing "not
                // found".
                if (playerId == userId)
                {
                    return Error(ErrorCode.InvalidUserToken,
                        "This token belongs to non-existent user.",
                        (int)HttpStatusCode.Unauthorized);
                }

                return Error(ErrorCode.PlayerNotFound, error, (int)HttpStatusCode.NotFound);
            }
            return new PlayerProfileResponse(player);
        }

        /// <summary>
        /// Get Player chats
        /// </summary>
        /// <param name="playerId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        /// <response code="404">Player id not found</response>
        [HttpGet("chats/{playerId}", Name = nameof(GetPlayerChats))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        [AllowAnonymous]
        public async Task<ActionResult<IEnumerable<ChatResponse>>> GetPlayerChats(
            int playerId,
            CancellationToken cancellationToken = default)
        {
            // Only chats are needed, so private data is off and chats are on.
            var player = await _playerService.GetPlayerAsync(playerId, false, true, false, cancellationToken);
            if (player is null)
            {
                var error = $"Player id {playerId} not found";
                _logger.LogError("{method}: {error}", nameof(GetPlayerChats), error);
                return Error(ErrorCode.PlayerNotFound, error, (int)HttpStatusCode.NotFound);
            }
            // A player with no chats gets 200 with an empty list, not 404.
            return Ok(player.PlayersChats.Select(pc => new ChatResponse(pc.Chat)));
        }

        /// <summary>
        /// Merge Telegram user to authorized one
        /// </summary>
        /// <param name="token"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        /// <response code="403">Token invalid or expired or requesting user not found</response>
        [HttpPut("merge", Name = nameof(MergePlayers))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesResponseType((int)HttpStatusCode.Forbidden)]
        [ProducesResponseType((int)HttpStatusCode.NotImplemented)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<ActionResult<AuthenticateResponse>> MergePlayers([Required] Guid token,
            CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();
            // An unknown or expired Telegram token is rejected with 403 before any merge work
            // starts.
            var sourcePlayer = await _playerService.GetPlayerByTelegramTokenAsync(token, cancellationToken);
            if (sourcePlayer is null)
            {
                return Error(ErrorCode.InvalidToken, "Invalid or expired custom Telegram token",
                    (int)HttpStatusCode.Forbidden);
            }

            PlayerModel destinationPlayer;
            try
            {
                // The signed-in caller is the destination, and the player found by the Telegram
                // token is merged into it.
                destinationPlayer = await _playerService.MergePlayersAsync(userId, sourcePlayer, cancellationToken);
            }
            catch (PlayerNotFoundException)
            {
                // A missing player here means the calling account itself, so this is reported as
                // 403 rather than 404.
                return Error(ErrorCode.PlayerNotFound, "Invalid requesting user", (int)HttpStatusCode.Forbidden);
            }
            catch (NotImplementedException ex)
            {
                // The service's message is passed through unchanged in the 501 body.
                return Error(ErrorCode.MethodNotImplemented, ex.Message, (int)HttpStatusCode.NotImplemented);
            }

            // Revoking comes first so the token issued on the next line is not among those
            // revoked, and the client keeps working with the new one.
            await _accountService.RevokeAllAuthTokensAsync(destinationPlayer, cancellationToken);
            return await _accountService.CreateAuthenticateResponseAsync(destinationPlayer, cancellationToken);
        }

        /// <summary>
        /// Changes the player's profile:
        /// <ul>
        ///     <li>Change user name</li>
        ///     <li>Change email</li>
        ///     <li>Turn on/off pm copy to telegram</li>
        ///     <li>Change password (if all previous parameters are unset)</li>
        /// </ul>
        /// </summary>
        /// <param name="playerId">The player's key</param>
        /// <param name="request">The new profile data</param>
        /// <param name="cancellationToken"></param>
        /// <returns>True if the operation succeeds.</returns>
        /// <response code="200">Result Ok</response>
        /// <response code="403">Only admins can change someone else's profile</response>
        [Obsolete("Obsolete from the app 1.1.2.285")]
        [HttpPatch("profile/{playerId}", Name = nameof(ChangeProfileV1))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType(typeof(ProblemDetails), (int)HttpStatusCode.Forbidden)]
        [ProducesResponseType(typeof(string), (int)HttpStatusCode.NotFound)]
        public async Task<ActionResult<bool>> ChangeProfileV1(int playerId,
            ChangeProfileRequest request, CancellationToken cancellationToken = default)
        {
            // V1 keeps its older response shapes: a bool body, ProblemDetails on 403, and a plain
            // string on 404.
            if (!IsAdmin() && GetUserId() != playerId)
                return Problem("Only admins can change someone else's profile", statusCode: (int)HttpStatusCode.Forbidden);
            try
            {
                var player = await _accountService.ChangeProfileAsync(playerId, request.Name, request.Email, request.Password,
                    request.ShouldCopyPmToTelegram, cancellationToken);
                // The service reports "not found" by throwing, so any returned player gives true.
                // A null player still gives 200 with false.
                return player != null;
            }
            catch (PlayerNotFoundException)
            {
                return NotFound($"Player id {playerId} not found");
            }
        }
        
        /// <summary>
        /// Changes the player's profile:
        /// <ul>
        ///     <li>Change user name</li>
        ///     <li>Change email</li>
        ///     <li>Turn on/off pm copy to telegram</li>
        ///     <li>Change password (if all previous parameters are unset)</li>
        /// </ul>
        /// </summary>
        /// <param name="playerId">The player's key</param>
        /// <param name="request">The new profile data</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The changed profile.</returns>
        /// <response code="200">Result Ok</response>
        /// <response code="403">Only admins can change someone else's profile</response>
        /// <response code="404">Player id not found</response>
        [HttpPatch("profile/v2/{playerId}", Name = nameof(ChangeProfileV2))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.Forbidden)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<ActionResult<PlayerProfileResponse>> ChangeProfileV2(
            int playerId,
            ChangeProfileRequest request, 
            CancellationToken cancellationToken = default)
        {
            // This is the same ownership rule as V1, but errors use ErrorResponse.
            if (!IsAdmin() && GetUserId() != playerId)
                return Error(ErrorCode.NotEnoughRights,"Only admins can change someone else's profile",
                    (int)HttpStatusCode.Forbidden);

            try
            {
                var player = await _accountService.ChangeProfileAsync(playerId, request.Name, request.Email, request.Password,
                    request.ShouldCopyPmToTelegram, cancellationToken);
                // No null check is needed here, because a missing player reaches the catch below,
                // not a null result.
                return new PlayerProfileResponse(player);
            }
            catch (PlayerNotFoundException ex)
            {
                _logger.LogError(ex, "ChangeProfile: Player id {playerId} not found", playerId);
                return Error(ErrorCode.PlayerNotFound, $"Player id {playerId} not found", (int)HttpStatusCode.NotFound);
            }
        }

        
        /// <summary>
        /// Add FCM access token to player profile
        /// </summary>
        /// <param name="playerId"></param>
        /// <param name="token"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        /// <response code="403">Only admins can change someone else's profile</response>
        /// <response code="404">Player id not found</response>
        [HttpPost("fcm_token/{playerId}", Name = nameof(AddFcmToken))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.Forbidden)]
        [ProducesResponseType((int)HttpStatusCode.NotFound)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> AddFcmToken(int playerId, [FromBody] string token,
            CancellationToken cancellationToken = default)
        {
            // The ownership check runs before the service is touched, so a non-admin never learns
            // whether another player id exists.
            if (!IsAdmin() && GetUserId() != playerId)
                return Error(ErrorCode.NotEnoughRights,"Only admins can change someone else's profile",
                    (int)HttpStatusCode.Forbidden);

            var result = await _playerService.AddFcmTokenAsync(playerId, token, cancellationToken);
            // Any false from the service is reported as a missing player.
            if (!result)
            {
                return Error(ErrorCode.PlayerNotFound, $"Player id {playerId} not found",  (int)HttpStatusCode.NotFound);
            }
            
            return Ok();
        }
        
        /// <summary>
        /// Remove FCM token from player profile
        /// </summary>
        /// <param name="playerId"></param>
        /// <param name="token"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        /// <response code="403">Only admins can change someone else's profile</response>
        [HttpDelete("fcm_token/{playerId}", Name = nameof(RemoveFcmToken))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.Forbidden)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> RemoveFcmToken(int playerId, [FromBody] string token,
            CancellationToken cancellationToken = default)
        {
            if (!IsAdmin() && GetUserId() != playerId)
                return Error(ErrorCode.NotEnoughRights,"Only admins can change someone else's profile",
                    (int)HttpStatusCode.Forbidden);

            // Once the rights check passes, this always returns 200 because the outcome of the
            // removal is not inspected.
            await _playerService.RemoveFcmTokenAsync(playerId, token, cancellationToken);
            return Ok();
        }
        /// <summary>
        /// Get player's rating history
        /// </summary>
        /// <param name="handType">Hand type. If 0, then summed rating history will be returned.</param>
        /// <param name="playerId"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        [HttpPost("ratingHistory/{playerId}/{handType}", Name = nameof(GetRatingHistory))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        public async Task<ActionResult<RatingHistoryResponse>> GetRatingHistory(int playerId, HandType handType
            , CancellationToken cancellationToken = default)        
        {
            // There is no ownership check, so any signed-in user can read any player's history. A
            // handType of 0 returns the summed history.
            var ratingHistory = await _playerService.GetRatingHistoryAsync(playerId, handType,
                cancellationToken);
            return new RatingHistoryResponse
            {
                RatingHistory = ratingHistory
            };
        }
    }
}
