/*
 * Serves leaderboard pages to authenticated callers. Each action builds a PageInfo from the page
 * number and a page size that falls back to AldenoConfiguration.PageSize. It optionally loads the
 * player named by id and passes both to an IDbService top query, then wraps the result in a
 * response model. The POST full-top action also filters by location and distance and may store
 * that location. The active-top action picks a delta query for a chosen interval, or the plain
 * per-chat top when the interval is None.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

[Route("[controller]")]
[ApiController]
[Authorize]
public class TopController : AldenoControllerBase
{
    private readonly IDbService _database;
    private readonly IPlayerService _playerService;

    /// <summary>
    /// The parameters share the field names, so this. is needed to assign the fields rather than
    /// the parameters.
    /// </summary>
    public TopController(IDbService _database, IPlayerService _playerService)
    {
        this._database = _database;
        this._playerService = _playerService;
    }

    [HttpGet("full")]
    [ProducesResponseType(200)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    [Obsolete("Obsolete from the app 1.1.23.388")]
    public async Task<TopPageResponse> GetFullTop(int currentPage = 1, int? playerId = null, int? pageSize = null, CancellationToken cancellationToken = default)
    {
        pageSize ??= AldenoConfiguration.PageSize;
        var pageInfo = new PageInfo
        {
            PageSize = (int)pageSize,
            CurrentPage = currentPage
        };

        PlayerModel? player = null;
        if (playerId != null)
        {
            player = await _playerService.GetPlayerAsync((int)playerId, true, false, false, cancellationToken);
        }

        var topModel = await _database.GetTopAsync(null, pageInfo, player, false, true, null, null, cancellationToken);
        return new TopPageResponse(topModel);
    }

    [HttpPost("full", Name = "GetFullTop")]
    [ProducesResponseType(200)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<TopPageResponse> GetFullTop(TopFullRequest request, CancellationToken cancellationToken = default)
    {
        var pageSize = request.PageSize ?? AldenoConfiguration.PageSize;
        var pageInfo = new PageInfo
        {
            PageSize = pageSize,
            CurrentPage = request.CurrentPage
        };

        // A missing location leaves this null, which both skips the location update and passes no
        // location filter to the query.
        var location = request.Location?.ToNtsPoint();

        PlayerModel? player = null;
        // Unlike the GET variant, a PlayerId of 0 counts as no player, just as null does.
        if (request.PlayerId != null && request.PlayerId != 0)
        {
            player = await _playerService.GetPlayerAsync((int)request.PlayerId, true, false, false, cancellationToken);
        }

        // Update the player's last location if the filter was applied.
        if (player != null && location != null && player.Id == GetUserId())
        {
            // GetUserId reads the PlayerId claim, so only the caller's own position is stored;
            // naming another player filters the list without updating anyone.
            await _playerService.UpdatePlayerLocationAsync(player.Id, location, cancellationToken);
        }

        // DistanceKm is converted to metres for the query (5 km becomes 5000), and a null distance
        // stays null.
        var topModel = await _database.GetTopAsync(
            null,
            pageInfo,
            player,
            false,
            true,
            location,
            request.DistanceKm == null ? null : request.DistanceKm * 1000,
            cancellationToken);
        return new TopPageResponse(topModel);
    }

    [HttpGet("active/{topInterval}", Name = "GetActiveTop")]
    [ProducesResponseType(200)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<TopDeltaPageResponse> GetActiveTop(TopInterval topInterval, int? chatId, int currentPage = 1, int? playerId = null, int? pageSize = null, CancellationToken cancellationToken = default)
    {
        pageSize ??= AldenoConfiguration.PageSize;
        var pageInfo = new PageInfo
        {
            PageSize = (int)pageSize,
            CurrentPage = currentPage
        };

        PlayerModel? player = null;
        if (playerId != null)
        {
            player = await _playerService.GetPlayerAsync((int)playerId, true, false, false, cancellationToken);
        }

        // Any interval other than None goes to the active query, with the enum value cast to int
        // as the interval.
        if (topInterval != TopInterval.None)
        {
            var topDailyCountBlocksModel =
                await _database.GetTopActiveWithChatIdAsync(chatId, (int)topInterval, pageInfo, player, true, true, cancellationToken);
            return new TopDeltaPageResponse(topDailyCountBlocksModel);
        }

        // TopInterval.None falls back to the overall top for the chat, with no location or
        // distance filter.
        var topModel =
            await _database.GetTopWithChatIdAsync(chatId, pageInfo, player, true, true, null, null, cancellationToken);
        return new TopDeltaPageResponse(topModel);
    }
}
