/*
 * Registers the OpenID Connect authorization server, its Entity Framework Core store on MySQL and
 * the validation of its access tokens on API requests, except in the "Test" environment. Options
 * come from the "OpenIddict" section. They are checked with data annotations and registered as a
 * singleton. Outside Development, certificates and the data protection key directory must be
 * configured paths instead of development defaults. A JWT bearer post-configuration forwards
 * tokens from any other issuer to OpenIddict validation, which copies "sub" into "PlayerId".
 * Hosted services create the tables and then seed clients at startup.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Validation;
using OpenIddict.Validation.AspNetCore;
using ALDENO.API.Auth.OpenId;
using ALDENO.API.Configuration;
using ALDENO.API.Data;
using ALDENO.API.Extensions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.DI;

public static class OpenIddictConfiguration
{
    /// <summary>
    /// Returns the same collection for chaining. It throws InvalidOperationException when the
    /// section, its binding or the connection string is missing, and ValidationException when a
    /// data-annotation rule on the options fails, so bad configuration stops startup.
    /// </summary>
    public static IServiceCollection ConfigureOpenIddict(
        this IServiceCollection services,
        IConfiguration configuration,
        IWebHostEnvironment environment)
    {
        // Test environment doesn't need OpenIddict
        if (environment.IsEnvironment("Test"))
        {
            // Nothing below is registered in Test, including the bearer forward selector and the
            // PlayerId claim mapping, so tokens are handled only by whatever other schemes exist.
            return services;
        }

        var openIddictSection = configuration.GetSection("OpenIddict");
        // Exists is false when the section has neither a value nor children, which gives a clearer
        // error than the null that binding an absent section would produce.
        if (!openIddictSection.Exists())
        {
            throw new InvalidOperationException("Configuration section 'OpenIddict' is missing or invalid.");
        }

        var options = openIddictSection.Get<OpenIddictOptions>()
                      ?? throw new InvalidOperationException("Failed to bind 'OpenIddict' configuration.");

        // validateAllProperties true runs every data-annotation attribute on the options, such as
        // ranges, not only the Required ones.
        Validator.ValidateObject(options, new ValidationContext(options), validateAllProperties: true);
        services.AddSingleton(options);
        services.AddSingleton<IOpenIdClaimsService, OpenIdClaimsService>();

        if (!environment.IsDevelopment())
        {
            // Only the three paths are checked here, because the non-Development branch of
            // ConfigureCertificates and the key persistence below read them.
            RequireConfigured(options.SigningCertificatePath, nameof(options.SigningCertificatePath), environment);
            RequireConfigured(options.EncryptionCertificatePath, nameof(options.EncryptionCertificatePath), environment);
            RequireConfigured(options.DataProtectionKeysPath, nameof(options.DataProtectionKeysPath), environment);
        }

        // The fixed application name isolates protected payloads, so instances that share the key
        // directory can read each other's data only if they use the same name.
        var dataProtection = services.AddDataProtection()
            .SetApplicationName("ALDENO.API");

        // Outside Development, RequireConfigured has already ensured the path is not blank, so
        // keys always persist there; Development keeps the framework's default key storage.
        if (!environment.IsDevelopment() && !string.IsNullOrWhiteSpace(options.DataProtectionKeysPath))
        {
            dataProtection.PersistKeysToFileSystem(new DirectoryInfo(options.DataProtectionKeysPath));
        }

        var connectionString = configuration.GetConnectionString("Default")
            ?? throw new InvalidOperationException("Connection string 'Default' is missing.");

        services.AddDbContext<OpenIddictDbContext>(o =>
            {
                // The server version comes from MySqlServerVersionCache for this connection
                // string. Transient failures are retried up to 3 times with delays capped at 200
                // ms; null adds no extra error numbers to the retry set.
                o.UseMySql(
                    connectionString,
                    MySqlServerVersionCache.Get(connectionString),
                    mySql =>
                    {
                        mySql.EnableRetryOnFailure(
                            maxRetryCount: 3,
                            maxRetryDelay: TimeSpan.FromMilliseconds(200),
                            errorNumbersToAdd: null);
                    });
                // Adds the OpenIddict entity sets to this context;
                // OpenIddictDbContext.OnModelCreating also applies the OpenIddict mapping and then
                // narrows the Subject columns.
                o.UseOpenIddict();
            }, ServiceLifetime.Scoped
        );

        // Configure OpenIddict server
        services
            .AddOpenIddict()

            // Register OpenIddict core services
            .AddCore(core =>
            {
                // The core stores resolve the scoped context registered above, so they share its
                // per-request lifetime.
                core.UseEntityFrameworkCore()
                    .UseDbContext<OpenIddictDbContext>();
            })

            // Register OpenIddict server services
            .AddServer(server =>
            {
                // Configure endpoints
                server.SetAuthorizationEndpointUris("connect/authorize")
                      .SetTokenEndpointUris("connect/token")
                      .SetUserInfoEndpointUris("connect/userinfo")
                      .SetEndSessionEndpointUris("connect/logout");

                // Allow authorization code flow with refresh tokens
                server.AllowAuthorizationCodeFlow()
                      .RequireProofKeyForCodeExchange() // Force PKCE
                      .AllowRefreshTokenFlow();

                // Register scopes
                server.RegisterScopes(
                    OpenIddictConstants.Scopes.OpenId,
                    OpenIddictConstants.Scopes.Profile,
                    OpenIddictConstants.Scopes.Email,
                    OpenIddictConstants.Scopes.OfflineAccess,
                    AldenoScopes.Rating,
                    AldenoScopes.Games
                );

                // Configure token lifetimes
                server.SetAccessTokenLifetime(TimeSpan.FromMinutes(options.AccessTokenLifetimeMinutes));
                // Lifetimes are read once at registration; for example, AccessTokenLifetimeMinutes
                // 15 and RefreshTokenLifetimeDays 30 give 15-minute access tokens and 30-day
                // refresh tokens.
                server.SetRefreshTokenLifetime(TimeSpan.FromDays(options.RefreshTokenLifetimeDays));

                // Configure signing and encryption certificates
                ConfigureCertificates(server, options, environment);

                // Access tokens must be JWTs (not encrypted references) so API controllers can validate
                // them as bearer tokens. Confidentiality is handled by TLS; the signing certificate
                // provides integrity and non-repudiation.
                server.DisableAccessTokenEncryption();

                // Register ASP.NET Core host and configure endpoint passthrough
                var aspNetCoreBuilder = server.UseAspNetCore()
                    .EnableAuthorizationEndpointPassthrough()
                    .EnableTokenEndpointPassthrough()
                    .EnableUserInfoEndpointPassthrough()
                    .EnableEndSessionEndpointPassthrough();

                // Lets the endpoints accept plain HTTP only in Development; in every other
                // environment OpenIddict's HTTPS requirement stays in force.
                if (environment.IsDevelopment())
                {
                    aspNetCoreBuilder.DisableTransportSecurityRequirement();
                }
            })

            // Validates the access tokens of this server on API requests; the bearer scheme hands them over (below).
            .AddValidation(validation =>
            {
                // UseLocalServer takes the issuer and keys from the server configured above
                // in-process, with no discovery request. UseAspNetCore registers the OpenIddict
                // validation authentication scheme that the bearer selector forwards to.
                validation.UseLocalServer();
                validation.UseAspNetCore();
                // The API reads the player from the PlayerId claim; these tokens name the player in "sub".
                validation.AddEventHandler<OpenIddictValidationEvents.ProcessAuthenticationContext>(handler =>
                    handler.UseInlineHandler(context =>
                    {
                        // SetOrder(int.MaxValue) runs this after the built-in handlers, once the
                        // principal exists. For example, a token with sub "42" and no PlayerId
                        // gains PlayerId "42"; a PlayerId already in the token is kept unchanged.
                        if (context.AccessTokenPrincipal?.Identity is ClaimsIdentity identity
                            && identity.FindFirst(OpenIddictConstants.Claims.Subject) is { } subject
                            && !identity.HasClaim(claim => claim.Type == "PlayerId"))
                        {
                            identity.AddClaim(new Claim("PlayerId", subject.Value));
                        }
                        // Returning default completes the ValueTask synchronously, because the
                        // handler does no asynchronous work.
                        return default;
                    }).SetOrder(int.MaxValue));
            });

        // A bearer token that is not of the API's own issuer is one of this server's access tokens.
        services.PostConfigure<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme, bearer =>
        {
            // ValidIssuer is captured in post-configure, after the bearer scheme's own
            // configuration has run. The comparison below is an exact, case-sensitive string
            // match.
            var ownIssuer = bearer.TokenValidationParameters.ValidIssuer;
            // Returning null keeps the request on the JWT bearer scheme. Returning the OpenIddict
            // scheme name forwards authentication to it. A missing or non-Bearer header, a token
            // that is not in JWT form, or a matching issuer all yield null.
            bearer.ForwardDefaultSelector = context =>
            {
                var header = context.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                var handler = new JsonWebTokenHandler();
                // Takes the text after the 7-character prefix and trims it; the prefix check is
                // case-insensitive, so "bearer  abc" gives "abc".
                var token = header["Bearer ".Length..].Trim();
                // ReadJsonWebToken only parses the token to read its issuer; the signature is not
                // checked here, and the chosen scheme does the real validation.
                return handler.CanReadToken(token) && handler.ReadJsonWebToken(token).Issuer != ownIssuer
                    ? OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme
                    : null;
            };
        });

        // Runs at host start, after the database and OpenIddict services above are registered.
        // The token tables are made, when missing, before the clients are seeded into them.
        services.AddHostedService<SchemaCreator<OpenIddictDbContext>>();
        services.AddHostedService<OpenIddictClientSeeder>();

        return services;
    }

    private static void ConfigureCertificates(
        OpenIddictServerBuilder server,
        OpenIddictOptions options,
        IWebHostEnvironment environment)
    {
        if (environment.IsDevelopment())
        {
            server.AddDevelopmentSigningCertificate()
                  .AddDevelopmentEncryptionCertificate();
        }
        else
        {
            // Both certificates load from PKCS#12 files with their configured passwords; a missing
            // file or a wrong password throws while the server is being configured.
            server.AddSigningCertificate(
                    LoadCertificate(options.SigningCertificatePath, options.SigningCertificatePassword))
                  .AddEncryptionCertificate(
                      LoadCertificate(
                          options.EncryptionCertificatePath,
                          options.EncryptionCertificatePassword));
        }
    }

    private static System.Security.Cryptography.X509Certificates.X509Certificate2 LoadCertificate(string path, string password)
    {
        return System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
            path,
            password,
            System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.DefaultKeySet);
    }

    /// <summary>
    /// Whitespace-only values count as unset. The message names the full key, for example
    /// "OpenIddict:SigningCertificatePath", and the current environment name.
    /// </summary>
    private static void RequireConfigured(string value, string name, IWebHostEnvironment environment)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(
                $"OpenIddict:{name} must be configured in the {environment.EnvironmentName} environment " +
                "(development certificates / in-memory keys are rejected outside Development).");
        }
    }
}
