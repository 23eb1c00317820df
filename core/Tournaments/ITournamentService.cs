using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments;

// The tournament commands of the board, people and match views; other areas add theirs in further parts of this partial
// interface. A null error means success; the refusal names are the ones each caller maps.
public partial interface ITournamentService
{
    /// <summary>
    /// The created tournament or an error, in named fields.
    /// </summary>
    Task<(TournamentModel? Created, TournamentServiceError? Error)> CreateTournamentAsync(TournamentModel tournament,
        IReadOnlyList<CoOrganizerInput>? coOrganizers, CancellationToken cancellationToken);

    /// <summary>
    /// The tournament comes back even on error. InvalidFields names the fields of the update that
    /// were refused.
    /// </summary>
    Task<(TournamentModel Tournament, TournamentServiceError? Error, IReadOnlyList<string>? InvalidFields)> UpdateTournamentAsync(int tournamentId,
        int requesterId, bool canManage, bool isAdmin, TournamentUpdate update, CancellationToken cancellationToken);

    /// <summary>
    /// isOrganizer is decided by the caller, not looked up here.
    /// </summary>
    Task<(TournamentModel?, TournamentServiceError?)> SetRecapAsync(int tournamentId, int requesterId, bool isOrganizer, string? text, CancellationToken cancellationToken);

    Task<(TournamentModel?, TournamentServiceError?)> AddCoOrganizerAsync(int tournamentId, int requesterId, bool isAdmin, int playerId, bool canFinish, CancellationToken cancellationToken);

    Task<(TournamentModel?, TournamentServiceError?)> SetCoOrganizerCanFinishAsync(int tournamentId, int requesterId, bool isAdmin, int playerId, bool canFinish, CancellationToken cancellationToken);

    Task<(TournamentModel?, TournamentServiceError?)> RemoveCoOrganizerAsync(int tournamentId, int requesterId, bool isAdmin, int playerId, CancellationToken cancellationToken);

    /// <summary>Can the Telegram bot post into this forum topic of the chat.</summary>
    Task<bool> CanPostToAnnounceTopicAsync(int chatId, int topicId, CancellationToken cancellationToken);

    Task<(TournamentParticipantModel?, TournamentServiceError?)> AddParticipantAsync(int tournamentId, int playerId, HandType handType, int requesterId, bool isOrganizer, CancellationToken cancellationToken);

    Task<(TournamentParticipantModel?, TournamentServiceError?)> AddGuestParticipantAsync(int tournamentId, string name, HandType handType, int? seedRating, int requesterId, bool isAdmin, CancellationToken cancellationToken);

    /// <summary>An already confirmed participation comes back with ParticipantAlreadyConfirmed and the participant.</summary>
    Task<(TournamentParticipantModel?, TournamentServiceError?)> ConfirmParticipationAsync(int tournamentId, int participantId, int playerId, bool isOrganizer, CancellationToken cancellationToken);

    Task<(TournamentParticipantModel?, TournamentServiceError?)> SetParticipantHandAsync(int tournamentId, int participantId, HandType handType, int playerId, bool isAdmin, CancellationToken cancellationToken);

    Task<TournamentServiceError?> DeclineParticipationAsync(int tournamentId, int participantId, int requesterId, CancellationToken cancellationToken);

    /// <summary>
    /// A removal reports an outcome instead of a participant.
    /// </summary>
    Task<(RemoveParticipantOutcome? Outcome, TournamentServiceError? Error)> RemoveParticipantAsync(int tournamentId, int participantId, int requesterId,
        bool asOrganizer, CancellationToken cancellationToken);

    /// <summary>
    /// The participant count and minimum come back with the result, so a refusal can state them.
    /// </summary>
    Task<(TournamentModel? Started, TournamentServiceError? Error, int ParticipantCount, int MinParticipants)> StartTournamentAsync(int tournamentId,
        int playerId, byte tablesCount, TournamentType tournamentType, TournamentSchema? schema, bool? autoCallEnabled, CancellationToken cancellationToken);

    /// <summary>
    /// registerCompleted is passed on to the cancellation by the caller.
    /// </summary>
    Task<TournamentServiceError?> CancelTournamentAsync(int tournamentId, int playerId, bool registerCompleted, CancellationToken cancellationToken);

    Task<(TournamentMatchModel?, TournamentServiceError?)> StartMatchAsync(int tournamentId, int matchId, int userId, bool isAdmin, CancellationToken cancellationToken);

    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> CancelMatchAsync(int tournamentId, int matchId, int playerId, bool canManage, bool isAdmin, CancellationToken cancellationToken);

    /// <summary>
    /// The match id comes before the tournament id here, unlike the other match commands.
    /// </summary>
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> ConfirmScoreAsync(int matchId, int tournamentId, int playerId, bool canManage, CancellationToken cancellationToken);
}
