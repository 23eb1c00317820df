/*
 * Registers the donation repository per scope and one shared IP geolocator, with options bound
 * from the "IpGeo" section.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.IpGeo;

namespace ALDENO.DI;

public static class DonationServices
{
    /// <summary>The donation ledger and the IP geolocation of the "IpGeo" settings.</summary>
    public static IServiceCollection AddDonationServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<IDonationRepository, DonationRepository>();
        services.Configure<IpGeoOptions>(configuration.GetSection("IpGeo"));
        services.AddSingleton<IIpGeoLocator, IpRangeGeoLocator>();
        return services;
    }
}
