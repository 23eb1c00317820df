using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Cache;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.PushNotifications;
using ALDENO.Tournaments;
using ALDENO.Tournaments.Rttf;

namespace ALDENO.DI;

public static class TournamentServices
{
    /// <summary>
    /// The tournaments: repository, commands, calculator, read cache, participation tokens, RTTF export and the fan-out of
    /// live pushes to peer instances. The local live broadcaster (SignalR) is registered by the web layer.
    /// </summary>
    public static IServiceCollection AddTournamentServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<ITournamentRepository, TournamentRepository>();
        services.AddScoped<ITournamentService, TournamentService>();
        services.AddSingleton<ITournamentCalculator, TournamentCalculator>();
        services.AddSingleton<ITournamentReadCache, TournamentReadCache>();
        services.AddScoped<ITournamentParticipationTokenService, TournamentParticipationTokenService>();
        services.AddSingleton<IRttfExportService, RttfExportService>();
        services.AddHttpClient<HttpTournamentLiveBroadcaster>(c => c.Timeout = TimeSpan.FromSeconds(5));
        services.AddHostedService<Tournaments.Schedulers.ScoreAutoConfirmService>();
        return services;
    }
}
