/*
 * Returns one player's dashboard. Admins may read any player's dashboard, and other callers may
 * read only their own; a missing player gives 404.
 */
namespace ALDENO.API.Controllers;

using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Responses;

using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

[Route("[controller]")]
[ApiController]
[Authorize]
public class DashboardController : AldenoControllerBase
{
    private readonly IDashboardService _dashboardService;

    public DashboardController(IDashboardService _dashboardService) => this._dashboardService = _dashboardService;

    [HttpGet("{playerId}", Name = "GetDashboard")]
    [ProducesResponseType(typeof(DashboardResponse), (int)HttpStatusCode.OK)]
    [ProducesResponseType((int)HttpStatusCode.Forbidden)]
    [ProducesResponseType((int)HttpStatusCode.NotFound)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<DashboardResponse>> GetDashboard(int playerId, HandType handType = HandType.Left, bool includeLadders = false, CancellationToken cancellationToken = default)
    {
        // The check runs before the service call, so a refused request loads nothing. Example: a
        // non-admin with id 7 asking for 9 gets 403, while asking for 7 goes on.
        if (!IsAdmin() && GetUserId() != playerId)
        {
            return Error(ErrorCode.PermissionDenied, "Only admins can obtain someone else's dashboard", (int)HttpStatusCode.Forbidden);
        }
        // The third argument is the inverse of includeLadders, so the default false sends true to
        // the service; handType defaults to Left.
        var playerDashboard = await _dashboardService.GetDashboardAsync(playerId, handType, !includeLadders, cancellationToken);

        // A null dashboard is the only signal that the player id does not exist.
        if (playerDashboard == null)
        {
            return Error(ErrorCode.PlayerNotFound, $"Player id {playerId} not found", (int)HttpStatusCode.NotFound);
        }

        return new DashboardResponse(playerDashboard);
    }
}
