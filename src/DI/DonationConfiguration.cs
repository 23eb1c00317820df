/*
 * Binds the "Donations" settings to DonationOptions, checks them, and registers the public and
 * admin donation services for each request scope.
 */
using ALDENO.API.Configuration;
using ALDENO.API.Services;

namespace ALDENO.API.DI;

public static class DonationConfiguration
{
    /// <summary>The "Donations" settings, checked at start, and the public and admin donation services.</summary>
    public static IServiceCollection AddDonations(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions<DonationOptions>()
            .Bind(configuration.GetSection("Donations"))
            .Validate(o => o.IsValid, "Donations: MonthlyExpenses must be 0 or positive with at most two decimals.")
            .Validate(o => o.MethodsAreValid, "Donations: every method needs a distinct id, a known kind, its coordinates and valid URL, phone, card, holder and countries.")
            .ValidateOnStart();
        services.AddScoped<IDonationService, DonationService>();
        services.AddScoped<IDonationAdminService, DonationAdminService>();
        return services;
    }
}
