using NetTopologySuite.Geometries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Diagnostics;
using System.Net;
using ALDENO.API.Auth;
using ALDENO.API.Models.Requests;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;
using ALDENO.API.Models.Responses;
using ALDENO.Pagination;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Global search functions
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    public class SearchController : AldenoControllerBase
    {
        private readonly ILogger<SearchController> _logger;
        private readonly IDbService _database;
        private readonly IPlayerService _playerService;
        private readonly IAccountService _accountService;

        ///<inheritdoc cref="SearchController"/>
        public SearchController(ILogger<SearchController> _logger,
            IDbService _database,
            IPlayerService _playerService,
            IAccountService _accountService)
        {
            this._logger = _logger;
            this._database = _database;
            this._playerService = _playerService;
            this._accountService = _accountService;
            
        }
        
        /// <summary>
        /// Search for player and chats by its name
        /// </summary>
        /// <remarks>
        /// Defines location for sorting the request.  
        /// Priority is (descending order):
        /// <ol>
        ///     <li>location explicitly specified in request</li>
        ///     <li>user's location from profile</li>
        ///     <li>clubroom's location</li>
        /// </ol>
        /// </remarks>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        [Obsolete("Obsolete from the app 1.1.11, use SearchPlayer instead")]
        [HttpGet("")]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        public async Task<SearchPlayerPageResponse> SearchPlayerObsolete(
            [FromQuery] SearchPlayerRequest request, CancellationToken cancellationToken)
        {
            // This delegates unchanged, so the old route also stores the caller's location on page
            // 1.
            return await SearchPlayer(request, cancellationToken);
        }
        
        /// <summary>
        /// Search for player by its name
        /// </summary>
        /// <remarks>
        /// Defines location for sorting the request.  
        /// Priority is (descending order):
        /// <ol>
        ///     <li>location explicitly specified in request</li>
        ///     <li>user's location from profile</li>
        ///     <li>clubroom's location</li>
        /// </ol>
        /// </remarks>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        [HttpGet("player", Name = nameof(SearchPlayer))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        public async Task<SearchPlayerPageResponse> SearchPlayer(
            [FromQuery] SearchPlayerRequest request, CancellationToken cancellationToken)
        {
            int userId = GetUserId();
            var pageInfo = new PageInfo()
            {
                CurrentPage = request.CurrentPage,
                PageSize = request.PageSize,
            };
            // A null pattern becomes an empty string before the multilanguage pattern is built.
            var searchString = Helper.CreateMultilanguageSearchPattern(request.Pattern ?? String.Empty);

            Point location = request.GeoPoint?.ToNtsPoint();
            // The request's location is saved only on the first page, so paging through results
            // does not rewrite the profile on every call.
            if (request.CurrentPage == 1 && location is not null)
            {
                // update location
                await _accountService.UpdateLocationAsync(userId, location, cancellationToken);
            }

            // With no location in the request, the profile is tried next. A user id of 0 skips the
            // lookup, and location stays null.
            if (location is null && userId != 0)
            {
                PlayerModel user = null;
                
                // no geo point
                // try get from user profile
                user = await _playerService.GetPlayerAsync(userId, false, false, false, cancellationToken);
                // The profile location wins over the last game location. When both are null, the
                // search runs with no point.
                location = user?.Location ?? user?.LastGameLocation;
            }

            var sw = Stopwatch.StartNew();
            var (results, pageInfoData) = await _database.SearchByName(searchString,
                pageInfo,
                includeChats: true,
                includePlayers: true,
                includeEmptyPlayers: request.IncludeEmptyPlayers,
                point: location,
                excludedUserIds: new[] { userId },
                cancellationToken: cancellationToken);
            // The returned page info replaces the request's, so the response carries what the
            // query actually produced.
            pageInfo = pageInfoData;
            _logger.LogDebug("{service}() execution time: {time}", nameof(SearchPlayer), sw.Elapsed);
            
            return new SearchPlayerPageResponse(results.Select(p => new SearchPlayerResponse(p)), pageInfo);
        }

        /// <summary>
        /// Search for telegram chats with most active players first
        /// </summary>
        /// <remarks>
        /// Result chats are sorted from nearest to farthest or by comparisonLevel, if GPS is unavailable.  
        /// Defines location for sorting the request.  
        /// Priority is (descending order):
        /// <ol>
        ///     <li>location explicitly specified in request</li>
        ///     <li>user's location from profile</li>
        ///     <li>clubroom's location</li>
        /// </ol>
        /// </remarks>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <response code="200">Result Ok</response>
        /// <response code="403">Invalid requesting user</response>
        [HttpGet("TelegramChat", Name = nameof(SearchTelegramChat))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [ProducesResponseType((int)HttpStatusCode.Forbidden)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<ActionResult<SearchTelegramChatPageResponse>> SearchTelegramChat(
            [FromQuery] SearchTelegramChatRequest request, CancellationToken cancellationToken)
        {
            int userId = GetUserId();
            var pageInfo = new PageInfo
            {
                CurrentPage = request.CurrentPage,
                PageSize = request.PageSize,
            };
            
            PlayerModel user = null;
            Point location = request.GeoPoint?.ToNtsPoint();
            // As in SearchPlayer, the location is saved only on page 1. The updated player is then
            // reused, which spares a second lookup.
            if (request.CurrentPage == 1 && location is not null)
            {
                // update location
                user = await _accountService.UpdateLocationAsync(userId, location, cancellationToken);
            }
            
            // The player is fetched when no update ran or the update returned null.
            user ??= await _playerService.GetPlayerAsync(userId, false, false, false, cancellationToken);
            // Top chats are ranked for a specific user, so without one the request is refused with
            // 403.
            if (user is null)
            {
                return Error(ErrorCode.PlayerNotFound, "Invalid requesting user", (int)HttpStatusCode.Forbidden);
            }

            var sw = Stopwatch.StartNew();
            // The user is passed in instead of a point, and the request's cancellation token is
            // not passed on.
            var (data, page) = await _database.GetTopChatsAsync(user, pageInfo);
            pageInfo  = page;
            _logger.LogDebug("{service}() execution time: {time}", nameof(SearchTelegramChat), sw.Elapsed);
            
            return new SearchTelegramChatPageResponse(data, pageInfo);
        }
    }
}
