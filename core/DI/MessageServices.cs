using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Messages;
using ALDENO.Services;
using ALDENO.Services.Abstractions;

namespace ALDENO.DI;

public static class MessageServices
{
    /// <summary>
    /// Private messages, the geo chat and the navigation badges. The reader resolver is a singleton, since the live
    /// broadcaster (IChatLiveBroadcaster, given by the API) calls it for every watcher.
    /// </summary>
    public static IServiceCollection AddMessageServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IMessagesService, MessagesService>();
        services.AddScoped<IGeoChatService, GeoChatService>();
        services.AddSingleton<IGeoChatReaderResolver, GeoChatReaderResolver>();
        services.AddScoped<INavBadgesRepository, NavBadgesRepository>();
        services.AddScoped<IEmailPreferencesService, EmailPreferencesService>();
        return services;
    }
}
