/*
 * Reads tournaments for the board, single pages and standings. WithDetails is the shared include
 * set. GetTournamentsAsync filters, counts and pages ids first, then loads those ids with details
 * and returns them in page order. Distances from a search point are computed in memory from the
 * venue's location, and the injected clock decides which registration deadlines have passed.
 */
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.DataProviders;

public partial class TournamentRepository(AldenoDbContext db, TimeProvider time) : ITournamentRepository
{
    /// <summary>Tournaments with everything a page or card shows, optionally with participants and matches.</summary>
    internal static IQueryable<TournamentModel> WithDetails(IQueryable<TournamentModel> tournaments, bool participants, bool matches)
    {
        // Organizer, co-organizers, venue and chat are included in every case; participant and
        // match graphs only on request.
        IQueryable<TournamentModel> q = tournaments.Include(t => t.Organizer).Include(t => t.CoOrganizers).ThenInclude(c => c.Player)
            .Include(t => t.Venue).Include(t => t.Chat);
        if (participants)
        {
            // Each path is written twice because one ThenInclude chain follows a single branch, so
            // hands and images need separate chains.
            q = q.Include(t => t.Participants).ThenInclude(p => p.Player!).ThenInclude(p => p.Hands)
                .Include(t => t.Participants).ThenInclude(p => p.Player!).ThenInclude(p => p.Images)
                .Include(t => t.Waitlist).ThenInclude(w => w.Player!).ThenInclude(p => p.Hands)
                .Include(t => t.Waitlist).ThenInclude(w => w.Player!).ThenInclude(p => p.Images)
                .Include(t => t.GuestLinkRequests).ThenInclude(r => r.Player).ThenInclude(p => p.Hands)
                .Include(t => t.GuestLinkRequests).ThenInclude(r => r.Player).ThenInclude(p => p.Images)
                .Include(t => t.LadderGames).ThenInclude(g => g.Game);
        }
        if (matches)
        {
            // Matches bring both participants with player images, and the game with only its first
            // hand.
            q = q.Include(t => t.Matches).ThenInclude(m => m.Participant1!).ThenInclude(p => p.Player!).ThenInclude(p => p.Images)
                .Include(t => t.Matches).ThenInclude(m => m.Participant2!).ThenInclude(p => p.Player!).ThenInclude(p => p.Images)
                .Include(t => t.Matches).ThenInclude(m => m.Game!).ThenInclude(g => g.PlayerHand1);
        }
        return q.AsSplitQuery();
    }

    public async Task<TournamentModel?> GetTournamentAsync(int tournamentId, bool includeParticipants = true, bool includeMatches = false,
        bool includeSchema = false, Point? searchFrom = null, CancellationToken cancellationToken = default)
    {
        var tournament = await WithDetails(db.Set<TournamentModel>().AsNoTracking(), includeParticipants, includeMatches)
            .FirstOrDefaultAsync(t => t.Id == tournamentId, cancellationToken);
        // The distance is set only when a search point is given and the venue has a location;
        // otherwise it is left untouched.
        if (tournament is not null && searchFrom is not null && tournament.Venue?.Location is Point location)
        {
            tournament.DistanceMeters = Geocoding.DistanceMeters(searchFrom, location);
        }
        return tournament;
    }

    public async Task<(IEnumerable<TournamentModel> Tournaments, PageInfo PageInfo)> GetTournamentsAsync(TournamentFilter filter, PageInfo pageInfo,
        Point? searchFrom, CancellationToken cancellationToken = default)
    {
        var now = time.GetUtcNow().UtcDateTime;
        IQueryable<TournamentModel> q = db.Set<TournamentModel>().AsNoTracking();
        if (filter.VenueId is int venueId) q = q.Where(t => t.VenueId == venueId);
        if (filter.Status is TournamentStatus status) q = q.Where(t => t.Status == status);
        // A null or empty Statuses array adds no filter. When both Status and Statuses are set, a
        // tournament must match both.
        if (filter.Statuses is { Length: > 0 }) { var statuses = filter.Statuses.ToList(); q = q.Where(t => statuses.Contains(t.Status)); }
        if (filter.TournamentType is TournamentType type) q = q.Where(t => t.TournamentType == type);
        if (filter.ExcludeLadders) q = q.Where(t => t.TournamentType != TournamentType.Ladder);
        if (filter.Access is TournamentAccess access) q = q.Where(t => t.Access == access);
        if (filter.ChatId is int chatId) q = q.Where(t => t.ChatId == chatId);
        // A participant counts only while he has not declined, left or been removed.
        if (filter.ParticipantOrOrganizerId is int me)
            q = q.Where(t => t.OrganizerId == me || t.CoOrganizers.Any(c => c.PlayerId == me)
                             || t.Participants.Any(p => p.PlayerId == me && p.DeclinedAt == null && p.LeftAt == null && p.RemovedAt == null));
        // Only draft and ready tournaments are hidden once their deadline passes; running ones
        // stay.
        if (filter.HideExpiredRegistrations)
            q = q.Where(t => !((t.Status == TournamentStatus.Draft || t.Status == TournamentStatus.Ready) && t.RegistrationDeadline < now));
        if (filter.HideEmptyCancelled) q = q.Where(t => t.Status != TournamentStatus.Cancelled || t.Participants.Any());
        // Seats are counted against active participants only; a null maximum always leaves seats
        // free.
        if (filter.OnlyFreeSeats)
            q = q.Where(t => t.MaxParticipants == null
                             || t.Participants.Count(p => p.DeclinedAt == null && p.LeftAt == null && p.RemovedAt == null) < t.MaxParticipants);
        int owner = filter.ExcludeDraftsNotOwnedBy;
        // Drafts are always filtered. With owner 0 none are shown; otherwise only those this
        // player organizes or co-organizes.
        q = q.Where(t => t.Status != TournamentStatus.Draft || (owner > 0 && (t.OrganizerId == owner || t.CoOrganizers.Any(c => c.PlayerId == owner))));

        // Page and size are clamped to at least 1, and the returned page info carries these
        // clamped values, not the caller's.
        int page = Math.Max(1, pageInfo.CurrentPage), size = Math.Max(1, pageInfo.PageSize);
        // The total is counted over the full filtered set, before paging.
        int total = await q.CountAsync(cancellationToken);
        List<int> ids;
        Dictionary<int, double> distances = new();
        if (searchFrom is not null)
        {
            var located = await q.Select(t => new { t.Id, Location = t.Venue == null ? null : t.Venue.Location }).ToListAsync(cancellationToken);
            foreach (var l in located.Where(l => l.Location is not null)) distances[l.Id] = Geocoding.DistanceMeters(searchFrom, l.Location!);
            // Nearest first, tournaments without a venue location last, and newer ids first on
            // ties. For example, venues at 800 m and 2 km and one with no venue come in that
            // order.
            ids = located.OrderBy(l => distances.TryGetValue(l.Id, out var d) ? d : double.MaxValue).ThenByDescending(l => l.Id)
                .Skip((page - 1) * size).Take(size).Select(l => l.Id).ToList();
        }
        else
        {
            // Without a search point: running tournaments, then ready, then drafts, then the rest.
            // Within each group they go by start date with undated ones last, then newer ids
            // first.
            ids = await q.OrderBy(t => t.Status == TournamentStatus.InProgress ? 0 : t.Status == TournamentStatus.Ready ? 1
                    : t.Status == TournamentStatus.Draft ? 2 : 3)
                .ThenBy(t => t.StartDate == null).ThenBy(t => t.StartDate).ThenByDescending(t => t.Id)
                .Skip((page - 1) * size).Take(size).Select(t => t.Id).ToListAsync(cancellationToken);
        }
        // Loaded with participants but no matches. The database order is lost here and is restored
        // from ids below.
        var loaded = await WithDetails(db.Set<TournamentModel>().AsNoTracking().Where(t => ids.Contains(t.Id)), true, false).ToListAsync(cancellationToken);
        if (filter.IncludeMatchesForActive)
        {
            // Matches of running tournaments are loaded bare and wired to the participants already
            // loaded, rather than included with their graphs.
            var active = loaded.Where(t => t.Status == TournamentStatus.InProgress).Select(t => t.Id).ToList();
            var matches = await db.Set<TournamentMatchModel>().AsNoTracking().Where(m => active.Contains(m.TournamentId)).ToListAsync(cancellationToken);
            foreach (var t in loaded.Where(t => active.Contains(t.Id)))
            {
                t.Matches = matches.Where(m => m.TournamentId == t.Id).ToList();
                var byId = t.Participants.ToDictionary(p => p.Id);
                foreach (var m in t.Matches)
                {
                    // A participant id that is not among the loaded participants leaves that side
                    // null.
                    m.Participant1 = m.Participant1Id is int p1 ? byId.GetValueOrDefault(p1) : null;
                    m.Participant2 = m.Participant2Id is int p2 ? byId.GetValueOrDefault(p2) : null;
                }
            }
        }
        // Tournaments with no computed distance get null.
        foreach (var t in loaded) t.DistanceMeters = distances.TryGetValue(t.Id, out var d) ? d : null;
        var ordered = ids.Select(id => loaded.First(t => t.Id == id)).ToList();
        return (ordered, new PageInfo { CurrentPage = page, PageSize = size, TotalCount = total });
    }

    public async Task<double?> GetTournamentDistanceAsync(int tournamentId, Point searchFrom, CancellationToken cancellationToken = default)
    {
        // Null when the tournament is unknown or its venue has no location.
        var location = await db.Set<TournamentModel>().Where(t => t.Id == tournamentId)
            .Select(t => t.Venue == null ? null : t.Venue.Location).FirstOrDefaultAsync(cancellationToken);
        return location is null ? null : Geocoding.DistanceMeters(searchFrom, location);
    }

    public async Task<IEnumerable<TournamentStandingEntry>> CalculateStandingsAsync(int tournamentId, CancellationToken cancellationToken = default)
    {
        // Loads participants and matches before calculating; an unknown tournament gives an empty
        // list.
        var tournament = await GetTournamentAsync(tournamentId, true, true, true, null, cancellationToken);
        return tournament is null ? [] : new TournamentStandingsCalculator().Calculate(tournament).ToList();
    }

    /// <summary>
    /// Untracked and with the participant's player; null when the id is unknown.
    /// </summary>
    public Task<TournamentParticipantModel?> GetParticipantByIdAsync(int participantId, CancellationToken cancellationToken = default) =>
        db.Set<TournamentParticipantModel>().AsNoTracking().Include(p => p.Player).FirstOrDefaultAsync(p => p.Id == participantId, cancellationToken);
}
