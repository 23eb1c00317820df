using ALDENO.DataProviders.Models;
using ALDENO.Pagination;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>Games with both hands, their owners' images and the chat loaded.</summary>
public interface IGameRepository
{
    /// <summary>A page of the hand's games, newest first; the total is written to pageInfo when asked for.</summary>
    Task<(IEnumerable<GameModel> Games, PageInfo PageInfo)> GetLatestGamesAsync(int playerHandId, PageInfo pageInfo,
        bool computeTotalCount, CancellationToken cancellationToken = default);

    /// <summary>Games waiting for this player's confirmation: not discarded and not expired.</summary>
    Task<IEnumerable<GameModel>> GetUnconfirmedGamesAsync(int playerId, CancellationToken cancellationToken = default);

    Task<GameModel?> GetGameAsync(int gameId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null while the two hands may register another game; otherwise the number of games they registered within the
    /// last day. The scores are of the game about to be registered.
    /// </summary>
    Task<int?> ValidateGamesLimitAsync(int hand1Id, int hand2Id, int score1, int score2);
}
