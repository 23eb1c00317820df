/*
 * Collects the ids of open, non-draft tournaments and of all venues for a sitemap, each list
 * sorted by id, in two queries run one after the other on the same context.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>The ids of the public pages.</summary>
public class Sitemap
{
    /// <summary>
    /// Both lists default to empty, so a Sitemap built without the repository still enumerates.
    /// </summary>
    public IEnumerable<int> TournamentIds { get; set; } = [];
    public IEnumerable<int> VenueIds { get; set; } = [];
}

public class SitemapRepository(AldenoDbContext db) : ISitemapRepository
{
    /// <summary>The open tournaments past their draft, and every venue, by id.</summary>
    public async Task<Sitemap> GetSitemapAsync(CancellationToken cancellationToken = default) => new()
    {
        TournamentIds = await db.Set<TournamentModel>()
            .Where(t => t.Status != TournamentStatus.Draft && t.Access == TournamentAccess.Open)
            .OrderBy(t => t.Id).Select(t => t.Id).ToListAsync(cancellationToken),
        VenueIds = await db.Set<VenueModel>().OrderBy(v => v.Id).Select(v => v.Id).ToListAsync(cancellationToken),
    };
}
