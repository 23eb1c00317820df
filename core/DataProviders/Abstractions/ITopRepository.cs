using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>The data of the rating tables and of the chat list.</summary>
public interface ITopRepository
{
    /// <summary>A page of the rating table; with both a location and a distance (metres) only players that near are ranked.</summary>
    Task<TopFull> GetTopAsync(int? chatId, PageInfo pageInfo, PlayerModel? targetPlayer, bool includeNewbies, bool includeImages,
        Point? location, double? distance, CancellationToken cancellationToken = default);

    /// <summary>The whole rating table, best first: rated hands (and, with newbies, unrated hands that played), of one chat's members when given.</summary>
    Task<IReadOnlyList<HandModel>> GetTopListAsync(int? chatId, bool includeNewbies, bool includeImages, CancellationToken cancellationToken = default);

    /// <summary>The hands of the table that had confirmed games in the last days, best first, each with its rating change over them.</summary>
    Task<IReadOnlyList<(HandModel Hand, int Delta)>> GetTopActiveListAsync(int? chatId, int days, bool includeNewbies, bool includeImages,
        CancellationToken cancellationToken = default);

    /// <summary>Confirmed games per chat id.</summary>
    Task<IReadOnlyDictionary<int, int>> GetChatGameCountsAsync(CancellationToken cancellationToken = default);

    /// <summary>Every chat with its number of players and its distance from the player's place.</summary>
    Task<IReadOnlyList<TopChats>> GetChatRosterAsync(PlayerModel? player, CancellationToken cancellationToken = default);

    /// <summary>The player's confirmed games per chat id.</summary>
    Task<IReadOnlyDictionary<int, int>> GetPlayerChatGameCountsAsync(int playerId, CancellationToken cancellationToken = default);
}
