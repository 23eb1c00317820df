/*
 * Files a report against another player. The request fields are copied into a ReportDraft and
 * passed, along with GetUserId(), to IPlayerSafetyService.ReportAsync. Any error is mapped through
 * BlocksController.SafetyErrorMap, so reports and blocks share codes and statuses.
 */
namespace ALDENO.API.Controllers;

using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;

using ALDENO.Services.Abstractions;
using ALDENO.Types.ApiResponses;

[Route("[controller]")]
[ApiController]
[Authorize]
public class ReportsController : AldenoControllerBase
{
    private readonly IPlayerSafetyService _safety;

    public ReportsController(IPlayerSafetyService _safety) => this._safety = _safety;

    [HttpPost(Name = "FileReport")]
    [ProducesResponseType(typeof(ReportResponse), (int)HttpStatusCode.OK)]
    [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), (int)HttpStatusCode.UnprocessableEntity)]
    public async Task<ActionResult<ReportResponse>> FileReport([FromBody] ReportRequest request,
        CancellationToken cancellationToken = default)
    {
        // ReportDraft is built by position, so these arguments must stay in the constructor's
        // parameter order.
        var draft = new ReportDraft(request.TargetPlayerId, request.Context, request.MessageId,
            request.Reason, request.Comment, request.AlsoBlock);

        var outcome = await _safety.ReportAsync(GetUserId(), draft, cancellationToken);

        if (outcome.Error != SafetyError.None)
        {
            // A report error is mapped by the same switch as block errors; for example, Self
            // returns 422 CannotReportSelf.
            return BlocksController.SafetyErrorMap(this, outcome.Error);
        }

        // The null-forgiving operator relies on Report being set whenever Error is None; Blocked
        // is copied from the outcome as it stands.
        return new ReportResponse { Id = outcome.Report!.Id, Blocked = outcome.Blocked };
    }
}
