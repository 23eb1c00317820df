/*
 * Registers the rating-table, sitemap, statistics, dashboard and place-suggestion services per
 * scope, and one shared player read cache. The places options come from the "Places" section, and
 * the suggestion service gets a typed HTTP client.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Cache;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Places;
using ALDENO.Services;
using ALDENO.Services.Abstractions;

namespace ALDENO.DI;

public static class TopServices
{
    /// <summary>Rating tables, search, dashboard, sitemap, places and statistics.</summary>
    public static IServiceCollection AddTopServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<ITopRepository, TopRepository>();
        services.AddSingleton<IPlayerReadCache, PlayerReadCache>();
        services.AddScoped<ISitemapRepository, SitemapRepository>();
        services.AddScoped<IStatsService, StatsService>();
        services.AddScoped<IDashboardService, DashboardService>();
        services.Configure<PlacesOptions>(configuration.GetSection("Places"));
        // The typed client gives up on a request after 10 seconds instead of HttpClient's default
        // of 100.
        services.AddHttpClient<IPlaceSuggestionService, PlaceSuggestionService>(client => client.Timeout = TimeSpan.FromSeconds(10));
        return services;
    }
}
