using ALDENO.DataProviders.Abstractions;

namespace ALDENO.DataProviders;

/// <summary>The ids of the public pages.</summary>
public class Sitemap
{
    public IEnumerable<int> TournamentIds { get; set; } = [];
    public IEnumerable<int> VenueIds { get; set; } = [];
}

public class SitemapRepository : ISitemapRepository
{
    // The tournaments and venues are not in the model yet (issues 10 and 14); their public ids are listed here once they are.
    public Task<Sitemap> GetSitemapAsync(CancellationToken cancellationToken = default) => Task.FromResult(new Sitemap());
}
