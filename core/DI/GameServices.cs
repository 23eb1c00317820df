/*
 * Registers the game data services per scope, so each scope gets its own game repository,
 * database, chat and player services.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Repositories;
using ALDENO.Services;
using ALDENO.Services.Abstractions;

namespace ALDENO.DI;

public static class GameServices
{
    /// <summary>The games' data services: games, hands, chats and players.</summary>
    public static IServiceCollection AddGameServices(this IServiceCollection services, IConfiguration configuration)
    {
        // This is the game repository that the game actions call to reread games after saving.
        services.AddScoped<IGameRepository, GameRepository>();
        services.AddScoped<IDbService, DbService>();
        services.AddScoped<IChatService, ChatService>();
        services.AddScoped<IPlayerService, PlayerService>();
        return services;
    }
}
