using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders.Abstractions;

public interface IDbService
{
    /// <summary>
    /// The player's hand of this type with its owner and images, created when missing. Safe to call concurrently.
    /// Throws PlayerNotFoundException for an unknown player.
    /// </summary>
    Task<HandModel> GetOrCreatePlayerHandAsync(int playerId, HandType handType, CancellationToken cancellationToken = default);

    /// <summary>A page of the rating table (of one chat's members when a chat is given); with a location and a distance in metres
    /// only players that near. The target player's positions come along.</summary>
    Task<TopFull> GetTopAsync(int? chatId, PageInfo pageInfo, PlayerModel? targetPlayer, bool includeNewbies, bool includeImages,
        Point? location, double? distance, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetTopAsync"/>
    Task<TopFull> GetTopWithChatIdAsync(int? chatId, PageInfo pageInfo, PlayerModel? targetPlayer, bool includeNewbies, bool includeImages,
        Point? location, double? distance, CancellationToken cancellationToken = default);

    /// <summary>A page of the hands that played in the last days, each with its rating change over them.</summary>
    Task<TopActive> GetTopActiveWithChatIdAsync(int? chatId, int days, PageInfo pageInfo, PlayerModel? targetPlayer, bool includeNewbies,
        bool includeImages, CancellationToken cancellationToken = default);

    /// <summary>
    /// Players whose name, chosen name or Telegram username matches the pattern (a regular expression), nearest to the point
    /// first, then the most played; players without games only when asked for, the excluded ids never.
    /// </summary>
    Task<(IEnumerable<SearchPlayerResults>, PageInfo)> SearchByName(string searchString, PageInfo pageInfo, bool includeChats,
        bool includePlayers, bool includeEmptyPlayers, Point? point, IEnumerable<int> excludedUserIds,
        CancellationToken cancellationToken = default);

    /// <summary>A page of the Telegram chats: nearest to the player first, else those he and everyone played most in.</summary>
    Task<(IEnumerable<TopChats>, PageInfo)> GetTopChatsAsync(PlayerModel player, PageInfo pageInfo, CancellationToken cancellationToken = default);
}
