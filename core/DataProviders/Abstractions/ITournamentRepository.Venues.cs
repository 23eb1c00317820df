using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;

namespace ALDENO.DataProviders.Abstractions;

// The venue part of the tournament repository; issue 10 (tournaments) adds the rest of this partial interface.
public partial interface ITournamentRepository
{
    /// <summary>A page of the tournaments the filter lets through, soonest first; with distances from the point when one is given.</summary>
    Task<(IEnumerable<TournamentModel> Items, PageInfo Page)> GetTournamentsAsync(TournamentFilter filter, PageInfo pageInfo, Point? searchFrom,
        CancellationToken cancellationToken = default);
}
