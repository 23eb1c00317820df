using ALDENO.API.Auth;
using ALDENO.API.Configuration;
using ALDENO.DI;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ALDENO.API.DI
{
    public static class DbServices
    {
        public static IServiceCollection AddDatabaseServices(this IServiceCollection services, IConfiguration configuration, AppSettings appSettings)
        {
            // A factory is used because AccountService takes the "Default" connection string as a
            // constructor argument that the container cannot resolve by type.
            services.AddScoped<IAccountService, AccountService>(serviceProvider =>
                ActivatorUtilities.CreateInstance<AccountService>(serviceProvider, configuration.GetConnectionString("Default")));
            services.AddDatabase(configuration);
            services.TryAddScoped<IRoleResolver, RoleResolver>();
            return services;
        }
    }
}
