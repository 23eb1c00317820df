/*
 * Lets the calling user list, add and remove blocks on other players, with each action handing the
 * id from GetUserId() to IPlayerSafetyService. Block and unblock get back a SafetyError: None
 * becomes 204 No Content, and any other value goes through SafetyErrorMap to become an error body
 * with a code and HTTP status. SafetyErrorMap is static and internal so ReportsController can
 * return the same errors for the same failures.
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
public class BlocksController : AldenoControllerBase
{
    /// <summary>
    /// One safety service serves all three actions; it is injected once per controller instance.
    /// </summary>
    private readonly IPlayerSafetyService _safety;

    public BlocksController(IPlayerSafetyService _safety) => this._safety = _safety;

    [HttpGet(Name = "GetBlocks")]
    [ProducesResponseType(typeof(List<BlockedPlayerResponse>), (int)HttpStatusCode.OK)]
    public async Task<List<BlockedPlayerResponse>> GetBlocks(CancellationToken cancellationToken = default)
    {
        var rows = await _safety.GetBlockedAsync(GetUserId(), cancellationToken);

        // Each row is wrapped in its own BlockedPlayerResponse, so no blocks gives an empty JSON
        // array with 200, not 204.
        return rows.Select(b => new BlockedPlayerResponse(b)).ToList();
    }

    [HttpPost("{playerId}", Name = "BlockPlayer")]
    [ProducesResponseType((int)HttpStatusCode.NoContent)]
    [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.UnprocessableEntity)]
    public async Task<IActionResult> BlockPlayer(int playerId, CancellationToken cancellationToken = default)
    {
        var error = await _safety.BlockAsync(GetUserId(), playerId, cancellationToken);

        // Only None counts as success; every other value, including ones the map does not name,
        // goes to MapError.
        return error == SafetyError.None ? NoContent() : MapError(error);
    }

    [HttpDelete("{playerId}", Name = "UnblockPlayer")]
    [ProducesResponseType((int)HttpStatusCode.NoContent)]
    [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.UnprocessableEntity)]
    public async Task<IActionResult> UnblockPlayer(int playerId, CancellationToken cancellationToken = default)
    {
        var error = await _safety.UnblockAsync(GetUserId(), playerId, cancellationToken);

        return error == SafetyError.None ? NoContent() : MapError(error);
    }

    /// <summary>
    /// Instance shortcut that passes this controller as the base whose Error helper builds the
    /// result.
    /// </summary>
    internal ObjectResult MapError(SafetyError error) => SafetyErrorMap(this, error);

    /// <summary>
    /// Self and OtherNeedsComment map to 422, NotFound and NotParticipant to 404, and any other
    /// value to 500 with the enum name as the detail; passing None here would also give 500, which
    /// is why callers test for None first.
    /// </summary>
    internal static ObjectResult SafetyErrorMap(AldenoControllerBase controller, SafetyError error) => error switch
    {
        SafetyError.Self => controller.Error(ErrorCode.CannotReportSelf, "You cannot block or report yourself", (int)HttpStatusCode.UnprocessableEntity),
        SafetyError.NotFound => controller.Error(ErrorCode.PlayerNotFound, "Player not found", (int)HttpStatusCode.NotFound),
        SafetyError.NotParticipant => controller.Error(ErrorCode.NotMessageParticipant, "No such message of this player", (int)HttpStatusCode.NotFound),
        SafetyError.OtherNeedsComment => controller.Error(ErrorCode.OtherReasonNeedsComment, "Describe the problem for the reason \"Other\"", (int)HttpStatusCode.UnprocessableEntity),
        _ => controller.Error(ErrorCode.Unknown, error.ToString(), (int)HttpStatusCode.InternalServerError)
    };
}
