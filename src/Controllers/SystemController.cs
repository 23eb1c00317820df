/*
 * Serves system endpoints: a status read from the system service, client exception reports passed
 * to that service along with the caller's user id, and the rank-to-rating thresholds from
 * BotSettings. The class holds only the injected service, while GetRankMapping gets BotSettings
 * for each request through [FromServices]. All three actions are [AllowAnonymous], which overrides
 * the class-level [Authorize].
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using ALDENO.API.Models;
using ALDENO.API.Models.Requests;
using ALDENO.Core;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// System functions
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    [Authorize]
    public class SystemController : AldenoControllerBase
    {
        private readonly ISystemService _systemService;

        ///<inheritdoc cref="SystemController"/>
        public SystemController(ISystemService _systemService)
        {
            this._systemService = _systemService;
        }

        /// <summary>
        /// Get current system status
        /// </summary>
        /// <returns></returns>              
        /// <response code="200">Result Ok</response>
        [HttpGet("status", Name = nameof(GetSystemStatusAsync))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [AllowAnonymous]
        public async Task<SystemStatusResponse> GetSystemStatusAsync()
        {
            return await _systemService.GetSystemStatusAsync();
        }

        /// <summary>
        /// Report app exceptions
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>              
        /// <response code="200">Result Ok</response>
        [HttpPost("exception", Name = nameof(LogException))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [AllowAnonymous]
        public void LogException(ExceptionLogRequest request)
        {
            // The action allows anonymous callers, so a request may carry no user; whatever
            // GetUserId yields in that case is passed on unchanged.
            var userId = GetUserId();
            // The request fields are forwarded as they arrive, with no checks here. Because the
            // action returns void, the client gets 200 with an empty body.
            _systemService.LogException(userId, request.Message, request.StackTrace, request.DeviceInfo, request.AppVersion, request.AdditionalInfo);
        }

        /// <summary>
        /// Gets rating thresholds for player ranks
        /// </summary>
        /// <param name="botSettings"></param>
        /// <returns></returns>              
        /// <response code="200">Result Ok</response>
        [HttpGet("ranksMapping", Name = nameof(GetRankMapping))]
        [ProducesResponseType((int)HttpStatusCode.OK)]
        [AllowAnonymous]
        public IEnumerable<RankMappingModel> GetRankMapping([FromServices] BotSettings botSettings)
        {
            // Each key/value pair of the map becomes one model, with the key as the rank and the
            // value as the rating. The sequence is lazy and is enumerated when the response is
            // serialized.
            return botSettings.RankRatingMap.Select(pair => new RankMappingModel
            {
                Rank = pair.Key,
                Rating = pair.Value
            });
        }
    }
}
