using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Tournaments.Schedulers;

namespace ALDENO.DI;

public static class LadderServices
{
    /// <summary>The ladders' timed rules; the ladder commands are part of the tournament service.</summary>
    public static IServiceCollection AddLadderServices(this IServiceCollection services, IConfiguration configuration) =>
        services.AddHostedService<LadderTimerService>();
}
