using ALDENO.DataProviders.Models;

namespace ALDENO.Tournaments;

// Guest linking: a guest's entry handed over to a real player by the organizer, on his own or at the player's request.
public partial interface ITournamentService
{
    /// <summary>What linking the guest would do, for the given player or for none.</summary>
    Task<(GuestLinkPreview?, TournamentServiceError?)> GetGuestLinkPreviewAsync(int tournamentId, int participantId, int? playerId, int requesterId,
        bool isAdmin, CancellationToken cancellationToken);

    /// <summary>Players matching q by name, at most limit (1–50).</summary>
    Task<(IEnumerable<GuestLinkCandidate>?, TournamentServiceError?)> GetGuestLinkCandidatesAsync(int tournamentId, int participantId, string q, int limit,
        int requesterId, bool isAdmin, CancellationToken cancellationToken);

    Task<(TournamentGuestLinkRequestModel?, TournamentServiceError?)> RequestGuestLinkAsync(int tournamentId, int participantId, int requesterId,
        CancellationToken cancellationToken);

    Task<TournamentServiceError?> WithdrawGuestLinkRequestAsync(int tournamentId, int requestId, int requesterId, CancellationToken cancellationToken);

    Task<TournamentServiceError?> RejectGuestLinkRequestAsync(int tournamentId, int requestId, int requesterId, bool isAdmin, CancellationToken cancellationToken);

    /// <summary>The guest's entry, matches and rated games pass to the player; a given request is approved.</summary>
    Task<(TournamentParticipantModel?, TournamentServiceError?)> LinkGuestAsync(int tournamentId, int participantId, int playerId, int? requestId,
        int requesterId, bool isAdmin, CancellationToken cancellationToken);
}
