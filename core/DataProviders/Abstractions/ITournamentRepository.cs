using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Tournaments;

namespace ALDENO.DataProviders.Abstractions;

// The tournament reads; other areas add their queries in further parts of this partial interface.
public partial interface ITournamentRepository
{
    /// <summary>
    /// A tournament (untracked) with its organizer, co-organizers, venue and chat; with participants (players, hands,
    /// images), the waitlist, guest-link requests and ladder games; with the matches (players, game). The schema is a
    /// column and always loaded. With a search point, the distance to the venue is set.
    /// </summary>
    Task<TournamentModel?> GetTournamentAsync(int tournamentId, bool includeParticipants = true, bool includeMatches = false,
        bool includeSchema = false, Point? searchFrom = null, CancellationToken cancellationToken = default);

    /// <summary>A page of the board, ordered by distance from the point when one is given, else running, upcoming, past.</summary>
    Task<(IEnumerable<TournamentModel> Tournaments, PageInfo PageInfo)> GetTournamentsAsync(TournamentFilter filter, PageInfo pageInfo,
        Point? searchFrom, CancellationToken cancellationToken = default);

    /// <summary>Metres from the point to the tournament's venue; null without a venue location.</summary>
    Task<double?> GetTournamentDistanceAsync(int tournamentId, Point searchFrom, CancellationToken cancellationToken = default);

    /// <summary>The standings, as <see cref="TournamentStandingsCalculator"/> gives them.</summary>
    Task<IEnumerable<TournamentStandingEntry>> CalculateStandingsAsync(int tournamentId, CancellationToken cancellationToken = default);

    Task<TournamentParticipantModel?> GetParticipantByIdAsync(int participantId, CancellationToken cancellationToken = default);
}
