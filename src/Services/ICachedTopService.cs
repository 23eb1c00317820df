using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NetTopologySuite.Geometries;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.API.Services;

/// <summary>
/// Produces top pages on top of a shared, cached data load.
/// </summary>
public interface ICachedTopService
{
    /// <summary>
    /// Location and distance narrow the top to a radius; leaving either null gives the unbounded
    /// top.
    /// </summary>
    Task<TopFull> GetTopAsync(PageInfo pageInfo, PlayerModel targetPlayer,
        bool includeNewbies = false, bool includeImages = false,
        Point? location = null, double? distance = null,
        CancellationToken cancellationToken = default);

    /// <summary>Global or chat-scoped top.</summary>
    Task<TopFull> GetTopWithChatIdAsync(int? chatId, PageInfo pageInfo,
        PlayerModel targetPlayer, bool includeNewbies = false,
        bool includeImages = false,
        CancellationToken cancellationToken = default);

    /// <summary>The chat-scoped <i>active</i> tab: active players of a
    /// <c>days</c> window.</summary>
    Task<TopActive> GetTopActiveWithChatIdAsync(int? chatId, int days,
        PageInfo pageInfo, PlayerModel targetPlayer,
        bool includeNewbies = false, bool includeImages = false,
        CancellationToken cancellationToken = default);

    /// <summary>Chat rankings of one player page, returned together with
    /// the <see cref="PageInfo"/>.</summary>
    Task<(List<ALDENO.Types.ApiResponses.TopChats> ChatsList, PageInfo? PageInfo)> GetTopChatsAsync(
        PlayerModel player, PageInfo pageInfo,
        CancellationToken cancellationToken = default);
}
