/*
 * Registers the venue service. The player, database, tournament repository and e-mail cooldown
 * services are registered only when nothing was registered for them before.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Venues;

namespace ALDENO.DI;

public static class VenueServices
{
    /// <summary>The venue service and what the venue controllers share with other areas (players, tournaments, e-mail).</summary>
    public static IServiceCollection AddVenueServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IVenueService, VenueService>();
        // TryAdd skips a service that is already registered, so when AddPlayerServices has run
        // first, its IPlayerService stays the only registration.
        services.TryAddScoped<IPlayerService, PlayerService>();
        services.TryAddScoped<IDbService, DbService>();
        services.TryAddScoped<ITournamentRepository, TournamentRepository>();
        services.TryAddSingleton<IEmailCooldownService, EmailCooldownService>();
        return services;
    }
}
