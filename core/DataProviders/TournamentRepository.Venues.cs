using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.DataProviders;

// The venue part of the tournament repository; issue 10 (tournaments) adds the rest of this partial class.
public partial class TournamentRepository(AldenoDbContext db) : ITournamentRepository
{
    public async Task<(IEnumerable<TournamentModel> Items, PageInfo Page)> GetTournamentsAsync(TournamentFilter filter, PageInfo pageInfo,
        Point? searchFrom, CancellationToken cancellationToken = default)
    {
        var tournaments = db.Set<TournamentModel>().AsNoTracking().Include(t => t.Organizer).Include(t => t.Venue).AsQueryable();
        if (filter.VenueId is int venueId)
        {
            tournaments = tournaments.Where(t => t.VenueId == venueId);
        }
        if (filter.Status is TournamentStatus status)
        {
            tournaments = tournaments.Where(t => t.Status == status);
        }
        if (filter.ExcludeLadders)
        {
            tournaments = tournaments.Where(t => t.TournamentType != TournamentType.Ladder);
        }
        if (filter.ExcludeDraftsNotOwnedBy is int ownerId)
        {
            tournaments = tournaments.Where(t => t.Status != TournamentStatus.Draft || (ownerId > 0 && t.OrganizerId == ownerId));
        }

        pageInfo.TotalCount = await tournaments.CountAsync(cancellationToken);
        var items = await tournaments.OrderBy(t => t.StartDate == null).ThenBy(t => t.StartDate).ThenBy(t => t.Id)
            .Skip((Math.Max(1, pageInfo.CurrentPage) - 1) * pageInfo.PageSize).Take(pageInfo.PageSize)
            .ToListAsync(cancellationToken);
        if (searchFrom is not null)
        {
            items.ForEach(t => t.DistanceMeters = t.Venue?.Location is { } location ? Geocoding.DistanceMeters(searchFrom, location) : null);
        }
        return (items, pageInfo);
    }
}
