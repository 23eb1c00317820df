/*
 * Registers the account services: a per-scope roles store and an image store that gets its
 * HttpClient from the client factory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Services;
using ALDENO.Services.Abstractions;

namespace ALDENO.DI;

public static class AccountServices
{
    /// <summary>Stored roles and avatar images of the accounts.</summary>
    public static IServiceCollection AddAccountServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IPlayerRolesStore, PlayerRolesStore>();
        services.AddHttpClient<IImageStore, ImageStore>();
        return services;
    }
}
