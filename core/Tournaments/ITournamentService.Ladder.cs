using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments;

// The ladder commands: registration with pairing, start, rules, recorded games and their confirmation, finish.
public partial interface ITournamentService
{
    /// <summary>
    /// Each call returns either its result or an error. isAdmin is passed by the caller.
    /// </summary>
    Task<(LadderRegistration?, TournamentServiceError?)> RegisterForLadderAsync(int tournamentId, int playerId, HandType handType, bool isAdmin,
        string? contactPhone, bool rememberPhone, CancellationToken cancellationToken);

    Task<(TournamentModel?, TournamentServiceError?, int Count, int Min)> StartLadderAsync(int tournamentId, int userId, bool isAdmin, CancellationToken cancellationToken);

    Task<(TournamentModel?, TournamentServiceError?)> SetLadderAutoStartAsync(int tournamentId, int userId, bool isAdmin, bool autoStart, CancellationToken cancellationToken);

    Task<(TournamentModel?, TournamentServiceError?)> SetLadderAutoConfirmAsync(int tournamentId, int userId, bool isAdmin, byte? autoConfirmDays, CancellationToken cancellationToken);

    Task<(TournamentModel?, TournamentServiceError?)> UpdateLadderRulesAsync(int tournamentId, int userId, bool isAdmin, byte? setsInMatch, bool? balance,
        bool? tiebreak, LadderSeatingMode? seating, CancellationToken cancellationToken);

    Task<(TournamentModel?, TournamentServiceError?)> FinishLadderAsync(int tournamentId, int userId, bool isAdmin, byte? autoConfirmDays, LadderRegMode regMode,
        CancellationToken cancellationToken);

    /// <summary>Records the caller's results; every entry is checked before any is saved. The games start pending.</summary>
    Task<(List<TournamentLadderGameModel>?, TournamentServiceError?)> RecordLadderGamesAsync(int tournamentId, int recorderPlayerId,
        IReadOnlyList<LadderEntry> entries, CancellationToken cancellationToken);

    Task<(TournamentLadderGameModel?, TournamentServiceError?)> ConfirmLadderGameAsync(int tournamentId, int gameId, int playerId, CancellationToken cancellationToken);

    Task<(TournamentLadderGameModel?, TournamentServiceError?)> RejectLadderGameAsync(int tournamentId, int gameId, int playerId, LadderRejectReason reason,
        CancellationToken cancellationToken);

    Task<(IEnumerable<TournamentLadderGameModel>?, TournamentServiceError?)> ConfirmAllLadderRecordsAsync(int tournamentId, int playerId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns only an error; null means the game was withdrawn.
    /// </summary>
    Task<TournamentServiceError?> WithdrawLadderGameAsync(int tournamentId, int gameId, int playerId, CancellationToken cancellationToken);

    /// <summary>Starts the ladders whose auto-start is due and confirms the pending games older than their auto-confirm days.</summary>
    Task RunLadderTimersAsync(CancellationToken cancellationToken);
}
