using Microsoft.AspNetCore.Mvc;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Tournaments;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

// The parts of this controller come from different versions and name the constructor's dependencies differently; these
// are those names, each over the dependency it stands for.
public partial class TournamentsController
{
    private ITournamentService acp => _tournamentService;
    private ITournamentService _service => _tournamentService;
    private ITournamentService TournamentManager => _tournamentService;
    private ITournamentRepository acm => _tournamentRepository;
    private ITournamentRepository _tournamentRepo => _tournamentRepository;
    private ITournamentRepository TournamentService => _tournamentRepository;
    private IPlayerRepository _playerRepo => _playerRepository;
    private ITournamentCalculator aco => _calculator;
    private TimeProvider acu => _timeProvider;
    private TimeProvider _time => _timeProvider;
    private ITournamentParticipationTokenService _participationTokens => _participationTokenService;
    private AldenoConfiguration TournamentSettings => _aldenoConfiguration;

    /// <summary>Chat membership, for linking a tournament to a chat.</summary>
    private IChatService acn => HttpContext.RequestServices.GetRequiredService<IChatService>();

    private const int DefaultPageSize = 20;

    /// <summary>400 with the names of the fields that are missing or invalid.</summary>
    private IActionResult ValidationFailedWithFields(IReadOnlyList<string>? fields, string message)
    {
        var result = Error(ErrorCode.ValidationFieldInvalid, message, StatusCodes.Status400BadRequest);
        ((ErrorResponse)result.Value!).Extensions["fields"] = fields ?? [];
        return result;
    }

    // From part .6; part .7 uses it.
    /// <summary>
    /// The text speaks of leaving a ladder; no endpoint in part .6 calls this helper.
    /// </summary>
    private IActionResult LadderOverError() =>
        Error(ErrorCode.TournamentStateConflict, "Nobody can leave a ladder that is over.", 400);
}
