/*
 * Wires the application's services. AddDatabase registers the context on the "Default" connection
 * string, adds a hosted service that makes the tables at start, and registers the player
 * repository. AddCoreServices binds the "ALDENO" section into one shared settings object and then
 * calls each feature area's own registration with the same configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.Services;
using ALDENO.Services.Abstractions;

namespace ALDENO.DI;

public static class CoreServices
{
    /// <summary>The application's database context on the "Default" connection string, with its tables made at start.</summary>
    public static IServiceCollection AddDatabase(this IServiceCollection services, IConfiguration configuration)
    {
        // Throwing here stops startup when the connection string is missing, instead of failing at
        // the first query.
        var connectionString = configuration.GetConnectionString("Default")
            ?? throw new InvalidOperationException("Connection string 'Default' is missing.");
        services.AddDbContext<AldenoDbContext>(o => o.UseAldenoMySql(connectionString));
        services.AddHostedService<SchemaCreator<AldenoDbContext>>();
        services.AddScoped<IPlayerRepository, PlayerRepository>();
        return services;
    }

    public static IServiceCollection AddCoreServices(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing section gives the defaults of a new AldenoConfiguration instead of null.
        services.AddSingleton(configuration.GetSection("ALDENO").Get<AldenoConfiguration>() ?? new AldenoConfiguration());
        services.AddSingleton<IErrorReporting, ErrorReporting>();
        services.AddScoped<ISystemService, SystemService>();
        // Each feature area's registration receives the same configuration.
        services.AddTopServices(configuration);
        services.AddDonationServices(configuration);
        services.AddGameServices(configuration);
        services.AddAccountServices(configuration);
        services.AddPlayerServices(configuration);
        services.AddMessageServices(configuration);
        services.AddModerationServices(configuration);
        services.AddTournamentServices(configuration);
        services.AddVenueServices(configuration);
        services.AddTournamentTemplateServices(configuration);
        services.AddLadderServices(configuration);
        return services;
    }
}
