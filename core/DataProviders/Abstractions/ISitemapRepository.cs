namespace ALDENO.DataProviders.Abstractions;

public interface ISitemapRepository
{
    /// <summary>The ids of the public tournaments and venues.</summary>
    Task<Sitemap> GetSitemapAsync(CancellationToken cancellationToken = default);
}
