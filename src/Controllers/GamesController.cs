/*
 * Serves the game endpoints: a public page of a player's latest games, plus authenticated
 * registration, listing of unconfirmed games, confirmation and discarding. Each action reads the
 * caller's id and admin flag from the HTTP context through the base-class helpers, checks
 * ownership, and loads the player and game. It then hands the state change to an injected service
 * or action and wraps the returned model in a response. Confirmation goes ahead only when chat
 * info can be resolved for the game. Discarding picks a single-game or a batch call depending on
 * whether chat info is found.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using ALDENO.API.Extensions;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.API.Services;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Pagination;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;
using System.Linq;
using ALDENO.Actions.Abstractions;

namespace ALDENO.API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    public class GamesController(
        ILogger<GamesController> _logger,
        IGameRepository _gameRepository,
        IDbService _database,
        IConfirmAction _confirmAction,
        IDiscardAction _discardAction,
        IPlayerService _playerService,
        IChatService _chatService,
        IGameRegistrationService _gameRegistrationService) : AldenoControllerBase
    {
        [HttpGet("{playerId}", Name = "GetGames")]
        [AllowAnonymous]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<GamesPageResponse>> GetGames(int playerId, HandType handType = HandType.Left,
            int currentPage = 1, int? pageSize = null, CancellationToken cancellationToken = default)
        {
            // A missing pageSize falls back to the configured default, while an explicit value is
            // kept as given; currentPage is passed through unchanged.
            pageSize ??= AldenoConfiguration.PageSize;
            var pageInfo = new PageInfo()
            {
                CurrentPage = currentPage,
                PageSize = pageSize.Value
            };
            
            HandModel playerHand;
            try
            {
                // The hand record for this player and hand type is fetched or created on demand,
                // so the only 404 case here is an unknown player, signalled by
                // PlayerNotFoundException.
                playerHand = await _database.GetOrCreatePlayerHandAsync(playerId, handType, cancellationToken);
            }
            catch (PlayerNotFoundException)
            {
                return Error(ErrorCode.PlayerNotFound, "Player id not found", StatusCodes.Status404NotFound);
            }
            // The total count is requested but the second tuple value is discarded; the response
            // is built from the games list and the same pageInfo object that was passed in.
            var (gamesList, _) = await _gameRepository
                .GetLatestGamesAsync(playerHand.Id, pageInfo, computeTotalCount: true, cancellationToken);
            return new GamesPageResponse(gamesList.ToGameList(), pageInfo);
        }
        
        [HttpPost("create", Name = "CreateNewGames")]
        [ProducesResponseType(200)]
        public async Task<List<GameBatchEntityResponse>> CreateNewGames(List<NewGameRequest> request,
            CancellationToken cancellationToken = default)
        {
            // The registrant is the caller taken from the token, not any id in the request body;
            // the registration service returns one result entry list for the whole batch.
            var userId = GetUserId(HttpContext.User);
            return await _gameRegistrationService.RegisterGamesAsync(userId, request, cancellationToken);
        }
        
        [HttpGet("unconfirmed", Name = "GetUnconfirmedGames")]
        [ProducesResponseType(200)]
        public async Task<List<GameResponse>> GetUnconfirmedGames(int playerId, 
            CancellationToken cancellationToken = default)
        {
            // playerId is bound from the query string, since the route template has no placeholder
            // for it.
            var games = await _gameRepository.GetUnconfirmedGamesAsync(playerId, cancellationToken: cancellationToken);
            return games.ToGameList();
        }
        
        [HttpPatch("confirm", Name = "ConfirmGame")]
        [ProducesResponseType(200)]
        [ProducesResponseType(403)]
        [ProducesResponseType(404)]
        [ProducesResponseType(409)]
        [ProducesResponseType(422)]
        [ProducesResponseType(501)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<ActionResult<GameResponse>> ConfirmGame(int gameId, int playerId, 
            CancellationToken cancellationToken = default)
        {
            // A non-admin may confirm only as themselves: with caller id 5, a request for playerId
            // 5 passes and a request for playerId 8 gets 403.
            if (!IsAdmin(HttpContext.User) && GetUserId(HttpContext.User) != playerId)
            {
                return Error(ErrorCode.Forbidden, "Only admins can confirm someone else's game", 
                    StatusCodes.Status403Forbidden);
            }
            
            var confirmer = await _playerService.GetPlayerAsync(playerId, cancellationToken: cancellationToken);
            if (confirmer is null)
            {
                _logger.LogError("Player id {id} not found", playerId);
                return Error(ErrorCode.PlayerNotFound, "Player id not found", StatusCodes.Status404NotFound);
            }
            
            // The confirmer is resolved before the game, so an unknown player is reported ahead of
            // an unknown game.
            var game = await _gameRepository.GetGameAsync(gameId);
            if (game is null)
            {
                _logger.LogError("Game id {id} not found", gameId);
                return Error(ErrorCode.GameNotFound, "Game id not found", 
                    StatusCodes.Status404NotFound);
            }

            ChatModel? chatInfo = null;
            // Chat info is fetched only when the game is attached to a chat and the confirmer is a
            // Telegram user; otherwise chatInfo stays null and the method ends with 501.
            if (game.Chat is not null && confirmer.IsTelegramUser())
            {
                chatInfo = await _chatService.GetChatInfoAsync(game.Chat.TelegramChatId);
            }
            
            if (chatInfo is not null)
            {
                var languageCode = chatInfo.LanguageCode;
                
                try
                {
                    // The chat's language code is passed to the confirm action along with the game
                    // and confirmer, and the action's result replaces the local game.
                    game = await _confirmAction.ConfirmGameAsync(game, confirmer, languageCode, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogInformation("Game {game} has NOT been confirmed: {error}", game, ex.Message);
                    // Every failure maps to 409: the three known game-state exceptions get their
                    // own error codes, and any other exception is reported under BadRequest with
                    // its own message.
                    return ex switch {
                        GameDiscardedException => Error(ErrorCode.GameDiscarded, "The game was already discarded",
                            StatusCodes.Status409Conflict),
                        GameAlreadyConfirmedException => Error(ErrorCode.GameAlreadyConfirmed, "The game was already confirmed",
                            StatusCodes.Status409Conflict),
                        GameExpiredException => Error(ErrorCode.GameConfirmationExpired, "Game confirmation expired",
                            StatusCodes.Status409Conflict),
                        _ => Error(ErrorCode.BadRequest, ex.Message, StatusCodes.Status409Conflict),
                    };
                }
                
                // A null result from the confirm action is answered with 422 instead of a game
                // response.
                return game is not null ? new GameResponse(game) : UnprocessableEntity("Unable to register a game.");
            }

            // Reached when no chat info was resolved: the game has no chat, the confirmer is not a
            // Telegram user, or the chat service returned null.
            return Error(ErrorCode.NotImplemented,
                "Currently works only if both users are Telegram users", StatusCodes.Status501NotImplemented);
        }
        
        [HttpDelete("discard", Name = "DiscardGame")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(403)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<ActionResult<GameResponse>> DiscardGame([Required] int gameId, CancellationToken cancellationToken)
        {
            var isAdmin = IsAdmin(HttpContext.User);
            var userId = GetUserId(HttpContext.User);
            var game = await _gameRepository.GetGameAsync(gameId);
            if (game is null)
            {
                return Error(ErrorCode.GameNotFound, $"Game id {gameId} not found", StatusCodes.Status404NotFound);
            }
            
            // Admins may discard any game; anyone else must own one of the two hands. For example,
            // caller 7 on a game between players 3 and 7 is allowed, while caller 9 gets 403.
            if (!isAdmin && game.PlayerHand1.PlayerId != userId && game.PlayerHand2.PlayerId != userId)
            {
                return Error(ErrorCode.Forbidden, "Only admins can discard someone else's game",
                    StatusCodes.Status403Forbidden);
            }
            
            // The discarder is the caller, not one of the game's players, so an admin discarding
            // another player's game is passed to the action as the admin.
            var discarder = await _playerService.GetPlayerAsync(userId, cancellationToken: cancellationToken);
            
            var chat = await _chatService.GetChatInfoAsync(game.Chat?.TelegramChatId);
            // The locale comes from the chat when one is found, and from the configured language
            // code otherwise.
            var locale = chat?.LanguageCode ?? AldenoConfiguration.LanguageCode;
            GameModel gameResult;

            // Without chat info, the single-game discard runs with its flag set to true; with a
            // chat, the batch discard receives the chat, message and topic ids together.
            if (chat is null || game.Chat is null)
            {
                gameResult = await _discardAction.DiscardGameAsync(game, discarder!, true, locale, cancellationToken);
            }
            else
            {
                var telegramIds = new TelegramIds(game.Chat.TelegramChatId, game.TelegramMessageId, game.TelegramTopicId);
                var results = await _discardAction.DiscardGamesAsync([game.Id], discarder!, telegramIds, locale, cancellationToken);
                // Only one game id is submitted, so the first result is the entry for that game.
                gameResult = results.First();
            }

            return new GameResponse(gameResult);
        }
    }
}
