using Microsoft.AspNetCore.Mvc;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

public partial class TournamentsController
{
    /// <summary>Chat membership, for linking a tournament to a chat.</summary>
    private IChatService ChatService => HttpContext.RequestServices.GetRequiredService<IChatService>();

    private const int DefaultPageSize = 20;

    /// <summary>400 with the names of the fields that are missing or invalid.</summary>
    private IActionResult ValidationFailedWithFields(IReadOnlyList<string>? fields, string message)
    {
        var result = Error(ErrorCode.ValidationFieldInvalid, message, StatusCodes.Status400BadRequest);
        ((ErrorResponse)result.Value!).Extensions["fields"] = fields ?? [];
        return result;
    }

    /// <summary>
    /// The text speaks of leaving a ladder; the participant removal answers with it once the tournament is over.
    /// </summary>
    private IActionResult LadderOverError() =>
        Error(ErrorCode.TournamentStateConflict, "Nobody can leave a ladder that is over.", 400);
}
