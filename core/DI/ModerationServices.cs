using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Services;
using ALDENO.Services.Abstractions;

namespace ALDENO.DI;

public static class ModerationServices
{
    /// <summary>Blocks, reports and the chat moderation, and the mails (through the SmtpClient the API registers).</summary>
    public static IServiceCollection AddModerationServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IPlayerSafetyService, PlayerSafetyService>();
        services.AddScoped<IModerationService, ModerationService>();
        services.AddScoped<IEmailService, EmailService>();
        return services;
    }
}
