using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.Text.Json;
using ALDENO.API.Auth;
using ALDENO.API.Configuration;

namespace ALDENO.API.DI
{
    public static class AuthConfiguration
    {
        /// <summary>
        /// Configures the authentication services for the application.
        /// </summary>
        /// <param name="services">Specifies the contract for a collection of service descriptors.</param>
        /// <param name="configuration">Provides access to application configuration.</param>
        /// <returns>Returns the configured service collection.</returns>
        /// <exception cref="InvalidOperationException">Thrown if required configuration sections are missing.</exception>
        public static IServiceCollection ConfigureAuthentication(this IServiceCollection services, IConfiguration configuration)
        {
            // The value from configuration wins over the process environment variable, so a test
            // host can switch schemes without touching the environment.
            var environment = configuration["ASPNETCORE_ENVIRONMENT"] ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            services.AddScoped<IRoleResolver, RoleResolver>();
            // Under "Test" every request is authenticated by TestAuthHandler, and none of the
            // AuthOptions, Google or JWT setup below runs, so those settings need not exist in
            // tests.
            if (environment == "Test")
            {
                services.AddAuthentication("Test")
                    .AddScheme<AuthenticationSchemeOptions, TestAuthHandler>("Test", options => { });

                services.AddAuthorization(AddPolicies);
                // Tokens are still minted in tests (sign-in and merge answers), from the AuthOptions settings when present.
                services.AddSingleton<ITokenManager>(sp => ActivatorUtilities.CreateInstance<TokenManager>(sp,
                    configuration.GetSection("AuthOptions").Get<AuthOptions>() ?? new AuthOptions()));

                return services;
            }

            // Get the authentication section from the configuration
            var authSection = configuration.GetSection("AuthOptions");
            // Fails at startup rather than at the first token check, since the JWT validation
            // parameters below read issuer, audience and key from these options.
            if (!authSection.Exists())
            {
                throw new InvalidOperationException("Configuration section 'AuthOptions' is missing or invalid.");
            }

            // Bind the configuration section to the AuthOptions class
            services.Configure<AuthOptions>(authSection);
            // Bound eagerly as well as through Configure, so the same instance can be injected
            // directly and read by the JWT setup in this method.
            var authOptions = authSection.Get<AuthOptions>();
            services.AddSingleton(authOptions);

            services.AddAuthentication(o =>
            {
                // Bearer is the default, so [Authorize] without a scheme validates JWTs; the
                // cookie and Google schemes are used only when named.
                o.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
            })
                .AddCookie()
                .AddGoogle(GoogleDefaults.AuthenticationScheme, googleOptions =>
                {
                    // The colon form is tried first, then the underscore form, so the ID can come
                    // from flat environment-style keys.
                    googleOptions.ClientId = configuration["Authentication:Google:ClientId"] ?? configuration["Authentication_Google_ClientId"];
                    googleOptions.ClientSecret = configuration["Authentication:Google:ClientSecret"] ?? configuration["Authentication_Google_ClientSecret"];
                    // The provider's endpoints may be moved, e.g. to a stand-in host; unset, the package's Google URLs stay.
                    googleOptions.AuthorizationEndpoint = configuration["Authentication:Google:AuthorizationEndpoint"] ?? googleOptions.AuthorizationEndpoint;
                    googleOptions.TokenEndpoint = configuration["Authentication:Google:TokenEndpoint"] ?? googleOptions.TokenEndpoint;
                    googleOptions.UserInformationEndpoint = configuration["Authentication:Google:UserInformationEndpoint"] ?? googleOptions.UserInformationEndpoint;
                    googleOptions.SaveTokens = true;
                    // The Google result is written to the cookie scheme, which lets a later
                    // request to the callback action be authorized with the "Google" scheme.
                    googleOptions.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                    googleOptions.CallbackPath = "/signin-google";
                    googleOptions.Scope.Add("profile");
                    googleOptions.Events.OnCreatingTicket = context =>
                    {
                        // GetProperty throws if the Google user payload has no "picture" field,
                        // which would fail ticket creation.
                        var picture = context.User.GetProperty("picture").GetString();
                        context.Identity?.AddClaim(new Claim("picture", picture));
                        return Task.CompletedTask;
                    };
                })
                .AddJwtBearer(options =>
                {
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidIssuer = authOptions.Issuer,
                        ValidateAudience = true,
                        ValidAudience = authOptions.Audience,
                        ValidateLifetime = true,
                        IssuerSigningKey = authOptions.GetSymmetricSecurityKey(),
                        ValidateIssuerSigningKey = true
                    };
                    // SignalR clients cannot send the header over WebSockets or server-sent events, so on the hubs
                    // the token is read from the access_token query value.
                    options.Events = new JwtBearerEvents
                    {
                        OnMessageReceived = context =>
                        {
                            if (context.HttpContext.Request.Path.StartsWithSegments("/hubs")
                                && context.Request.Query["access_token"] is { Count: > 0 } token)
                            {
                                context.Token = token;
                            }
                            return Task.CompletedTask;
                        }
                    };
                });

            services.AddAuthorization(AddPolicies);
            // A singleton, so TokenManager must not depend on scoped services such as a database
            // context.
            services.AddSingleton<ITokenManager, TokenManager>();
            return services;
        }

        /// <summary>The policies the controllers name: chat and venue moderation and the statistics are open to both
        /// administrator roles.</summary>
        private static void AddPolicies(Microsoft.AspNetCore.Authorization.AuthorizationOptions options)
        {
            foreach (var policy in new[] { "ChatModeration", "StatsAccess", "VenueModeration" })
            {
                options.AddPolicy(policy, p => p.RequireRole(nameof(Types.Role.Admin), nameof(Types.Role.SupportAdmin)));
            }
        }
    }
}
