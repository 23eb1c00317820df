using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Services.Abstractions;

public interface IPlayerService
{
    /// <summary>A player, by default with everything: hands and images (private data), chats and other ratings.</summary>
    Task<PlayerModel?> GetPlayerAsync(int playerId, bool includePrivateData = true, bool includePlayersChats = true,
        bool includeOtherRatings = true, CancellationToken cancellationToken = default);

    /// <summary>The player that the Telegram bot linked the token to, or null.</summary>
    Task<PlayerModel?> GetPlayerByTelegramTokenAsync(Guid token, CancellationToken cancellationToken);

    /// <summary>
    /// Moves the source player's Telegram identity, hands (with their games) and chats to the destination player and removes
    /// the source. PlayerNotFoundException for an unknown destination; NotImplementedException for merges that are not
    /// supported.
    /// </summary>
    Task<PlayerModel> MergePlayersAsync(int destinationPlayerId, PlayerModel sourcePlayer, CancellationToken cancellationToken);

    /// <summary>False when the player does not exist.</summary>
    Task<bool> AddFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken);

    Task RemoveFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken);

    /// <summary>The rating of one hand over time; for <see cref="HandType.Unknown"/> (0) the sum of all hands.</summary>
    Task<IList<RatingPoint>> GetRatingHistoryAsync(int playerId, HandType handType, CancellationToken cancellationToken);

    Task<IEnumerable<PlayerOtherRatingModel>> GetOtherRatingsAsync(int playerId, CancellationToken cancellationToken);

    /// <summary>Stores the place the player was last seen at as his location.</summary>
    Task UpdatePlayerLocationAsync(int playerId, Point location, CancellationToken cancellationToken = default);
}
