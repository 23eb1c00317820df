/*
 * Lists tournament and venue ids for a sitemap, each wrapped in an item object; From keeps the id
 * order that Sitemap supplies.
 */
using ALDENO.DataProviders;

namespace ALDENO.API.Models.Responses;

public class SitemapResponse
{
    public List<SitemapItem> Tournaments { get; set; } = [];
    public List<SitemapItem> Venues { get; set; } = [];

    public static SitemapResponse From(Sitemap sitemap) =>
        new()
        {
            Tournaments = sitemap.TournamentIds.Select(id => new SitemapItem { Id = id }).ToList(),
            Venues = sitemap.VenueIds.Select(id => new SitemapItem { Id = id }).ToList()
        };
}

public class SitemapItem
{
    public int Id { get; set; }
}
