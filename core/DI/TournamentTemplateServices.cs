/*
 * Registers the tournament template service per scope and returns the same collection for
 * chaining.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Tournaments.Templates;

namespace ALDENO.DI;

public static class TournamentTemplateServices
{
    /// <summary>The saved tournament templates.</summary>
    public static IServiceCollection AddTournamentTemplateServices(this IServiceCollection services, IConfiguration configuration) =>
        services.AddScoped<ITournamentTemplateService, TournamentTemplateService>();
}
