/*
 * Registers the player area: the player service and the RTTF repository per scope, one RTTF
 * configuration bound from the "Rttf" section, a shared throttle, a typed HTTP client for the
 * external profile provider and one shared notification service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Configuration;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.ExternalRatings;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.Notifications;
using ALDENO.Services;
using ALDENO.Services.Abstractions;

namespace ALDENO.DI;

public static class PlayerServices
{
    /// <summary>Players, their images, RTTF links and the notifications about them.</summary>
    public static IServiceCollection AddPlayerServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IPlayerService, PlayerService>();
        services.AddScoped<IRttfRepository, RttfRepository>();
        // Get returns null when the "Rttf" section is missing, and then a default
        // RttfConfiguration is registered, so this singleton can always be resolved.
        services.AddSingleton(configuration.GetSection("Rttf").Get<RttfConfiguration>() ?? new RttfConfiguration());
        services.AddSingleton<IRttfThrottle, RttfThrottle>();
        services.AddHttpClient<IExternalProfileProvider, RttfProfileProvider>();
        services.AddSingleton<INotificationService, PushNotificationService>();
        return services;
    }
}
