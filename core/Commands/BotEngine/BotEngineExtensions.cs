using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telegram.Bot;
using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Services;

namespace ALDENO.Commands.BotEngine;

public static class BotEngineExtensions
{
    /// <summary>Binds <see cref="BotSettings"/> from the "BotSettings" section.</summary>
    public static IServiceCollection SetupBotSettings(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton(configuration.GetSection("BotSettings").Get<BotSettings>() ?? new BotSettings());
        return services;
    }

    /// <summary>
    /// Registers the Telegram client with the token and Bot API address of the "Telegram" section.
    /// </summary>
    public static IServiceCollection AddTelegramBotEngine(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("Telegram");
        services.AddHttpClient("telegram");
        services.AddSingleton<ITelegramBotClient>(sp => new TelegramBotClient(
            new TelegramBotClientOptions(section["BotToken"] ?? string.Empty, section["BaseUrl"]),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("telegram")));
        return services;
    }

    /// <summary>Registers the game actions that the bot and the API share.</summary>
    public static IServiceCollection AddActions(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<INewGameAction, NewGameAction>();
        services.AddScoped<IConfirmAction, ConfirmAction>();
        services.AddScoped<IDiscardAction, DiscardAction>();
        return services;
    }
}
