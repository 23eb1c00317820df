using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Options;
using System.Net.Mail;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ALDENO.API.Configuration;
using ALDENO.API.DI;
using ALDENO.API.Hubs;
using ALDENO.API.Middleware;
using ALDENO.API.Services;
using ALDENO.Commands.BotEngine;
using ALDENO.Configuration;
using ALDENO.DI;
using ALDENO.Messages;
using ALDENO.PushNotifications;
using ALDENO.RatingSystems;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var services = builder.Services;

        // Add services to the container.
        var config = builder.Configuration;

        services.AddControllers(options =>
        {
            // Without the string formatter, string results from actions go through the JSON
            // formatter and are returned as JSON strings rather than plain text.
            options.OutputFormatters.RemoveType<Microsoft.AspNetCore.Mvc.Formatters.StringOutputFormatter>();
        }).AddJsonOptions(options =>
        {
            // Enums are written and read as their names rather than numbers, in both requests and
            // responses.
            options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });

        var appSettingsSection = config.GetSection("AppSettings");
        // Startup stops here when the section is absent or cannot be bound, rather than running
        // with default settings.
        var appSettings = appSettingsSection.Get<AppSettings>()
            ?? throw new InvalidOperationException("AppSettings section is missing or invalid in configuration.");

        services.Configure<AppSettings>(appSettingsSection);
        // Consumers can take the settings either as options or directly as this instance, which is
        // bound once at startup.
        services.AddSingleton(appSettings);

        services.AddDatabaseServices(config, appSettings)
            .AddCoreServices(config)
            .SetupBotSettings(config)
            .AddSingleton<IRatingSystem>(sp =>
            {
                var conf = sp.GetRequiredService<AldenoConfiguration>();
                // WinsDivider is passed explicitly to the EloSystem constructor, and its remaining
                // parameters come from the container.
                return ActivatorUtilities.CreateInstance<EloSystem>(sp, conf.WinsDivider);
            })
            .AddScoped<IRatingCalculator, RatingCalculator>()
            .AddTelegramBotEngine(config)
            .AddActions(config) //must be before services that expects actions to be initialized
            .ConfigureFirebaseSdk()
            .AddScoped<IGameRegistrationService, GameRegistrationService>()
            .AddScoped<ICachedTopService, CachedTopService>()
            .ConfigureAuthentication(config)
            .ConfigureSwagger();

        services.ConfigureApiBehavior()
            .AddIdempotency(config)
            .AddAldenoRateLimiter(config)
            .ConfigureForwardedHeaders(config)
            .ConfigureOpenIddict(config, builder.Environment)
            .AddScoped<ILanguageRequestService, LanguageRequestService>()
            .AddDonations(config)
            .AddTransient(_ => CreateSmtpClient(config))
            .AddMemoryCache()
            .TryAddSingleton(TimeProvider.System);
        // Hub events carry enums as names, as the controllers write them.
        services.AddSignalR().AddJsonProtocol(options => options.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        services.AddSingleton<Microsoft.AspNetCore.SignalR.IUserIdProvider, PlayerIdUserIdProvider>()
            .AddSingleton<IGeoChatWatchers, GeoChatWatchers>()
            .AddSingleton<IChatLiveBroadcaster, SignalRChatLiveBroadcaster>();
        // Live pushes to this instance's clients; the tournament service also fans them out to the peers.
        services.AddSingleton<ITournamentLiveBroadcaster, SignalRTournamentLiveBroadcaster>();

        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                // This throws when the CORS policy is built, not while services are being
                // registered.
                var origins = appSettings.Cors ?? throw new InvalidOperationException("CORS origin is not configured.");
                policy.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod();
            });
        });

        var app = builder.Build();

        // The reporter is resolved and registered before the pipeline is set up, and the same
        // instance is handed to the error endpoints below.
        IErrorReporting errorReporting = app.Services.GetRequiredService<IErrorReporting>();
        errorReporting.Register();

        // With these headers, the client address and scheme come from the proxy headers, so later
        // middleware sees the original request values. The options, with the known proxies, come
        // from ConfigureForwardedHeaders.
        app.UseForwardedHeaders();
        app.UseExceptionHandler(exceptionHandlerApp => exceptionHandlerApp.MapErrorEndpoints(errorReporting));
        app.UseMiddleware<ClientLogScopeMiddleware>();
        app.UseNoIndexOutsideProduction();

        // Configure the HTTP request pipeline.
        if (!app.Environment.IsProduction())
        {
            app.UseSwaggerWithIpRestriction();
        }

        app.UseStaticFiles();
        app.UseRouting();
        app.UseCors();
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseRateLimiter();
        app.UseIdempotencySupportedHeader();
        app.UseIdempotency();
        app.MapControllers();
        app.MapHub<ChatHub>("/hubs/chat");
        app.MapHub<TournamentHub>("/hubs/tournament");
        app.Run();
    }

    /// <summary>The SMTP client of the "Smtp" settings, one per user, since a client sends one mail at a time; with a
    /// PickupDirectory, mails are written there as files.</summary>
    private static SmtpClient CreateSmtpClient(IConfiguration config)
    {
        var smtp = config.GetSection("Smtp");
        if (smtp["PickupDirectory"] is { Length: > 0 } pickup)
        {
            Directory.CreateDirectory(pickup);
            return new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = Path.GetFullPath(pickup) };
        }
        return new SmtpClient(smtp["Host"], smtp.GetValue("Port", 587))
        {
            EnableSsl = smtp.GetValue("EnableSsl", true),
            Credentials = new System.Net.NetworkCredential(smtp["User"], smtp["Password"])
        };
    }
}
