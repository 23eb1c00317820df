/*
 * Registers a batch of game requests submitted by one player and returns one result per request,
 * keyed by its TempGameId. Each distinct (player, hand type) pair is resolved to a hand once, with
 * all lookups run together. Requests with a missing player, a self game or a bad score are
 * rejected up front. The rest are grouped by chat: a group of one goes through
 * RegisterSingleGameAsync, and a larger group of the same Telegram chat goes to the new-game
 * action as one batch.
 */
using Microsoft.AspNetCore.Routing.Constraints;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.API.Services
{
    public class GameRegistrationService : IGameRegistrationService
    {
        private readonly ILogger<GameRegistrationService> _logger;
        private readonly IGameRepository _gameRepository;
        private readonly IDbService _database;
        private readonly Actions.Abstractions.INewGameAction _newGameAction;
        private readonly IChatService _chatService;

        public GameRegistrationService(
            ILogger<GameRegistrationService> _logger,
            IGameRepository _gameRepository,
            IDbService _database,
            Actions.Abstractions.INewGameAction _newGameAction,
            IChatService _chatService)
        {
            this._logger = _logger;
            this._gameRepository = _gameRepository;
            this._database = _database;
            this._newGameAction = _newGameAction;
            this._chatService = _chatService;
        }

        /// <summary>
        /// playerId is the submitting player: a side of a game played by this id is sent as already
        /// confirmed. Results list the rejected requests first, then each group's results in the
        /// order the groups were formed.
        /// </summary>
        public async Task<List<GameBatchEntityResponse>> RegisterGamesAsync(int playerId, List<NewGameRequest> requests, CancellationToken cancellationToken = default)
        {
            //Resolve player hands
            var playerHands = await ResolvePlayerHands(requests, cancellationToken);

            var rejected = FilterCheaters(requests, playerHands);

            // The results start with the rejections because GroupByChats reads their TempGameIds
            // to leave those requests out, so this must be filled before grouping.
            var results = new List<GameBatchEntityResponse>(rejected);

            //We must register games in chats one by one (or all at once by chat)
            //because we must register historical scores for each game sequentionally.
            var groupedRequests = GroupByChats(requests, playerHands, results);

            foreach (var chatGroup in groupedRequests)
            {
                // A one-item group is either a request that can't be grouped by chat or the only
                // request for its chat; both are handled by RegisterSingleGameAsync, which does
                // its own limit check and chat lookup.
                if (chatGroup.Count == 1)
                {
                    var gameRequest = chatGroup.First();
                    var hand1 = playerHands[(gameRequest.Player1Id, gameRequest.Player1HandType)];
                    var hand2 = playerHands[(gameRequest.Player2Id, gameRequest.Player2HandType)];

                    var (gameResponse, status) = await RegisterSingleGameAsync(
                        gameRequest, hand1, hand2, playerId, cancellationToken);

                    results.Add(new GameBatchEntityResponse(gameRequest.TempGameId, gameResponse, status));
                    continue;
                }

                // Groups larger than one only come from "chat_" keys, so ChatId is set and both
                // hands are Telegram users; the first request's chat stands for the whole group.
                var chatInfo = await _chatService.GetChatInfoAsync(null, chatGroup.First().ChatId);
                var telegramIds = chatInfo.GetTelegramIds();
                // With no Telegram ids for the chat, every game in the group gets
                // ChatIsNotInitialized and nothing is sent to the new-game action.
                if (telegramIds is null)
                {
                    // Telegram chat is not initialized
                    foreach (var item in chatGroup)
                    {
                        results.Add(new GameBatchEntityResponse(item.TempGameId, null, GameRegistrationStatus.ChatIsNotInitialized));
                    }
                    continue;
                }

                var commandList = new List<NewCommandData>(chatGroup.Count);
                foreach (var item in chatGroup)
                {
                    var command = new NewCommandData
                    {
                        TempGameId = item.TempGameId,
                        Command = "/new",
                        ChatId = telegramIds.Value.ChatId,
                        TopicId = telegramIds.Value.TopicId,
                        Hand1 = new PlayerHand(playerHands[(item.Player1Id, item.Player1HandType)]),
                        Hand2 = new PlayerHand(playerHands[(item.Player2Id, item.Player2HandType)]),
                        Score1 = item.Score1,
                        Score2 = item.Score2,
                        IsConfirmed1 = item.Player1Id == playerId,
                        IsConfirmed2 = item.Player2Id == playerId,
                    };
                    commandList.Add(command);
                }

                // Each batch result is turned into one response, so the batch's own statuses are
                // passed through as they are.
                var batchResults = await _newGameAction.RegisterNewGamesAsync(telegramIds.Value, commandList, cancellationToken);

                foreach (var item in batchResults)
                {
                    results.Add(new GameBatchEntityResponse(item));
                }
            }

            return results;
        }

        /// <summary>
        /// Requests already in results are skipped. The rest are keyed by chat when there is a
        /// ChatId and both hands are Telegram users; otherwise the request index goes into the key,
        /// so each such request forms a group of its own. Example: A (chat 5), B (chat 5), C (no
        /// chat) give keys chat_5, chat_5, null_2, so the groups are [A, B] and [C]. Groups follow
        /// the order in which each key first appears.
        /// </summary>
        internal static List<List<NewGameRequest>> GroupByChats(
            List<NewGameRequest> requests,
            Dictionary<(int playerId, HandType handType), HandModel> playerHands,
            List<GameBatchEntityResponse> results)
        {
            // Rejected requests have null hands, and skipping them here keeps the lookups below
            // from calling IsTelegramUser on null.
            var processedIds = results.Select(r => r.TempGameId).ToHashSet();
            return requests
                .Select((item, idx) => new { item, idx })
                .Where(x => !processedIds.Contains(x.item.TempGameId))
                .GroupBy(x =>
                {
                    if (x.item.ChatId == null
                        || !playerHands[(x.item.Player1Id, x.item.Player1HandType)].IsTelegramUser()
                        || !playerHands[(x.item.Player2Id, x.item.Player2HandType)].IsTelegramUser())
                    {
                        return $"null_{x.idx}";
                    }
                    return $"chat_{x.item.ChatId}";
                }).Select(g => g.Select(x => x.item).ToList()).ToList();
        }

        /// <summary>
        /// Returns only the rejections; requests that pass are not listed, and GroupByChats later
        /// works out which ones remain.
        /// </summary>
        private List<GameBatchEntityResponse> FilterCheaters(List<NewGameRequest> requests, Dictionary<(int playerId, HandType handType), HandModel> playerHands)
        {
            var results = new List<GameBatchEntityResponse>(requests.Count);

            foreach (var gameRequest in requests)
            {
                var hand1 = playerHands[(gameRequest.Player1Id, gameRequest.Player1HandType)];
                var hand2 = playerHands[(gameRequest.Player2Id, gameRequest.Player2HandType)];

                GameRegistrationStatus? status = ValidateCheating(gameRequest, hand1, hand2);
                if (status.HasValue)
                {
                    results.Add(new GameBatchEntityResponse(gameRequest.TempGameId, null, status.Value));
                }
            }

            return results;
        }

        /// <summary>
        /// The distinct pairs are fetched in parallel, once each, and the results are joined with
        /// Task.WhenAll. A PlayerNotFoundException becomes a null hand for that pair, and any other
        /// exception escapes through WhenAll. The keys are already distinct, so ToDictionary can't
        /// meet a duplicate.
        /// </summary>
        private async Task<Dictionary<(int playerId, HandType handType), HandModel>> ResolvePlayerHands(List<NewGameRequest> requests, CancellationToken cancellationToken)
        {
            var handKeys = requests
                .SelectMany(r => new[]
                {
                    (r.Player1Id, r.Player1HandType),
                    (r.Player2Id, r.Player2HandType)
                })
                .Distinct()
                .ToList();

            var tasks = handKeys.Select(async pair =>
            {
                try
                {
                    // This get-or-create call can make a hand that did not exist yet, so resolving
                    // hands may write to the database.
                    var hand = await _database.GetOrCreatePlayerHandAsync(pair.Item1, pair.Item2, cancellationToken);
                    return (pair, hand);
                }
                catch (PlayerNotFoundException)
                {
                    return (pair, null);
                }
            });
            var results = await Task.WhenAll(tasks);
            return results.ToDictionary(x => x.Item1, x => x.Item2);
        }

        /// <summary>
        /// The game limit is checked first, and a non-null answer from ValidateGamesLimitAsync
        /// means the limit is exceeded. The chat is looked up only when both players are Telegram
        /// users and a ChatId is given; otherwise ChatId and TopicId in the command stay null.
        /// </summary>
        private async Task<(GameResponse? response, GameRegistrationStatus status)> RegisterSingleGameAsync(
            NewGameRequest request,
            HandModel hand1,
            HandModel hand2,
            int playerId,
            CancellationToken cancellationToken)
        {
            // check the limit
            var limit = await _gameRepository.ValidateGamesLimitAsync(hand1.Id, hand2.Id, request.Score1, request.Score2);
            if (limit is not null)
            {
                return (null, GameRegistrationStatus.GameLimitExceeded);
            }

            // get chat
            ChatModel? chat = null;
            if (request.ChatId != null && hand1.IsTelegramUser() && hand2.IsTelegramUser())
            {
                chat = await _chatService.GetChatInfoAsync(null, request.ChatId.Value);
            }

            // new game command
            var command = new NewCommandData
            {
                TempGameId = request.TempGameId,
                Command = "/new",
                ChatId = chat?.TelegramChatId,
                TopicId = chat?.DefaultTopicId,
                Hand1 = new PlayerHand(hand1),
                Hand2 = new PlayerHand(hand2),
                Score1 = request.Score1,
                Score2 = request.Score2,
                IsConfirmed1 = request.Player1Id == playerId,
                IsConfirmed2 = request.Player2Id == playerId,
            };

            // open
            try
            {
                // A null game maps to GameRegistrationFailed, and a GameConfirmationException maps
                // to PlayerTelegramIdIsNotFound; other exceptions propagate to the caller.
                var game = await _newGameAction.RegisterNewGameAsync(command, cancellationToken);
                return game is not null
                    ? (new GameResponse(game), GameRegistrationStatus.Complete)
                    : (null, GameRegistrationStatus.GameRegistrationFailed);
            }
            catch (GameConfirmationException)
            {
                return (null, GameRegistrationStatus.PlayerTelegramIdIsNotFound);
            }
        }

        /// <summary>
        /// The checks run in order and the first one that fails decides the status; null means the
        /// request passes. When both hands are missing, both players are logged before
        /// PlayersNotFound is returned. Scores: 3:0 passes, 0:0 and -1:2 give WrongScore.
        /// </summary>
        private GameRegistrationStatus? ValidateCheating(NewGameRequest request, HandModel? hand1, HandModel? hand2)
        {
            if (hand1 == null || hand2 == null)
            {
                if (hand1 == null)
                {
                    _logger.LogError("Player 1, id {id} not found", request.Player1Id);
                }
                if (hand2 == null)
                {
                    _logger.LogError("Player 2, id {id} not found", request.Player2Id);
                }
                return GameRegistrationStatus.PlayersNotFound;
            }
            if (hand1.PlayerId == hand2.PlayerId)
            {
                _logger.LogError("Attempt to register a game from itself, player id: {playerId}", hand1.PlayerId);
                return GameRegistrationStatus.SelfGameIsNotAllowed;
            }
            if (request.Score1 < 0 || request.Score2 < 0 || (request.Score1 == 0 && request.Score2 == 0))
            {
                _logger.LogError("Invalid scope: {score1} vs {score2}", request.Score1, request.Score2);
                return GameRegistrationStatus.WrongScore;
            }
            return null;
        }
    }
}
