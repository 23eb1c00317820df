/*
 * StartAsync opens one async scope and runs three seeding steps in order: scopes, then the
 * configured clients, then the web client. Each step uses an OpenIddict manager resolved from that
 * scope and either finds and updates a record or creates it. All three steps share one try block,
 * so an exception in any step skips the steps after it, is logged, and lets the host keep
 * starting. Stored clients are rewritten from configuration on every start. StopAsync does
 * nothing.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using ALDENO.API.Auth.OpenId;
using ALDENO.API.Configuration;

namespace ALDENO.API.DI;

/// <summary>
/// Idempotently seeds the OpenIddict authorization-server registrations on startup: the custom
/// scopes, one record per configured client, and the web client used for sign-out. Runs once,
/// at host start, in its own DI scope.
/// </summary>
/// <remarks>
/// Scopes and clients are loaded per process startup. If their settings change while the
/// host is running, restart to rerun this seeder.
/// </remarks>
public sealed class OpenIddictClientSeeder : IHostedService
{
    /// <summary>
    /// Root provider; the scoped managers are resolved only from the scope created in StartAsync,
    /// never from this provider directly.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly OpenIddictOptions _options;
    private readonly ILogger<OpenIddictClientSeeder> _logger;

    public OpenIddictClientSeeder(IServiceProvider _serviceProvider, OpenIddictOptions _options, ILogger<OpenIddictClientSeeder> _logger)
    {
        this._serviceProvider = _serviceProvider;
        this._options = _options;
        this._logger = _logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A failure while the schema is not yet migrated must not crash host startup.
        // Seeding is idempotent and runs again at the host's next startup.
        try
        {
            // The scope and every manager taken from it are disposed once the three steps finish.
            await using var scope = _serviceProvider.CreateAsyncScope();
            await SeedScopesAsync(scope.ServiceProvider, cancellationToken);
            await SeedClientsAsync(scope.ServiceProvider, cancellationToken);
            await SeedWebClientAsync(scope.ServiceProvider, cancellationToken);
        }
        catch (Exception ex)
        {
            // A cancelled startup token surfaces here too and is logged as a seeding failure
            // rather than rethrown.
            _logger.LogError(ex, "OpenIddict client/scope seeding failed; the OIDC provider may be " +
                "unavailable until the schema is migrated.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task SeedScopesAsync(IServiceProvider provider, CancellationToken cancellationToken)
    {
        var manager = provider.GetRequiredService<IOpenIddictScopeManager>();
        // Only missing names are created and existing scope records are left as they are, so
        // repeated starts add no duplicates.
        foreach (var scopeName in new[] { AldenoScopes.Rating, AldenoScopes.Games })
        {
            if (await manager.FindByNameAsync(scopeName, cancellationToken) is null)
                await manager.CreateAsync(new OpenIddictScopeDescriptor
                {
                    Name = scopeName,
                }, cancellationToken);
        }
    }

    private async Task SeedClientsAsync(IServiceProvider provider, CancellationToken cancellationToken)
    {
        var manager = provider.GetRequiredService<IOpenIddictApplicationManager>();

        foreach (var client in _options.Clients)
        {
            // A blank id skips just this entry; the remaining clients are still seeded.
            if (string.IsNullOrWhiteSpace(client.ClientId))
            {
                _logger.LogWarning("Skipping OpenIddict client with an empty ClientId.");
                continue;
            }

            // A whitespace-only secret counts as none, so the client is stored as public with a
            // null secret.
            var isPublic = string.IsNullOrWhiteSpace(client.ClientSecret);

            // A confidential client (secret configured) sends its secret on every exchange; a
            // public client (no secret) authenticates with PKCE. Permissions, the PKCE requirement,
            // and the redirect/post-logout URIs drive what the authorization server accepts.
            var descriptor = new OpenIddictApplicationDescriptor
            {
                ClientId = client.ClientId,
                ClientSecret = isPublic ? null : client.ClientSecret,
                ClientType = isPublic ? OpenIddictConstants.ClientTypes.Public : OpenIddictConstants.ClientTypes.Confidential,
                ConsentType = OpenIddictConstants.ConsentTypes.Implicit,
                DisplayName = client.DisplayName ?? client.ClientId,
                Permissions =
                {
                    OpenIddictConstants.Permissions.Endpoints.Authorization,
                    OpenIddictConstants.Permissions.Endpoints.Token,
                    OpenIddictConstants.Permissions.Endpoints.EndSession,
                    OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode,
                    OpenIddictConstants.Permissions.GrantTypes.RefreshToken,
                    OpenIddictConstants.Permissions.ResponseTypes.Code,
                    OpenIddictConstants.Permissions.Prefixes.Scope + OpenIddictConstants.Scopes.Profile,
                    OpenIddictConstants.Permissions.Prefixes.Scope + OpenIddictConstants.Scopes.Email,
                    OpenIddictConstants.Permissions.Prefixes.Scope + AldenoScopes.Rating,
                    OpenIddictConstants.Permissions.Prefixes.Scope + AldenoScopes.Games,
                },
                Requirements =
                {
                    OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange,
                },
            };

            // new Uri throws on a relative or malformed value. The exception leaves the loop and
            // is caught in StartAsync, so this client, the later clients and the web client are
            // not seeded on this start.
            foreach (var uri in client.RedirectUris)
                descriptor.RedirectUris.Add(new Uri(uri));
            foreach (var uri in client.PostLogoutRedirectUris)
                descriptor.PostLogoutRedirectUris.Add(new Uri(uri));

            var existing = await manager.FindByClientIdAsync(client.ClientId, cancellationToken);
            if (existing is null)
            {
                await manager.CreateAsync(descriptor, cancellationToken);
                _logger.LogInformation("Seeded OpenIddict client '{ClientId}'.", client.ClientId);
            }
            else
            {
                // The stored record is overwritten from the descriptor. For example, removing a
                // client's secret from configuration turns it into a public client at the next
                // start.
                await manager.UpdateAsync(existing, descriptor, cancellationToken);
                _logger.LogInformation("Updated OpenIddict client '{ClientId}'.", client.ClientId);
            }
        }
    }

    /// <summary>
    /// Seeds the web client that may only end sessions, or removes it when no post-logout
    /// redirect URIs are configured.
    /// </summary>
    private async Task SeedWebClientAsync(IServiceProvider provider, CancellationToken cancellationToken)
    {
        var manager = provider.GetRequiredService<IOpenIddictApplicationManager>();
        var existing = await manager.FindByClientIdAsync(OpenIddictOptions.WebClientId, cancellationToken);

        // With no post-logout URIs configured, an existing web client is deleted, so removing the
        // setting also removes the record.
        if (_options.WebPostLogoutRedirectUris.Count == 0)
        {
            if (existing is not null)
            {
                await manager.DeleteAsync(existing, cancellationToken);
                _logger.LogInformation("Removed OpenIddict client '{ClientId}'.", OpenIddictOptions.WebClientId);
            }
            return;
        }

        var descriptor = CreateWebClientDescriptor(_options.WebPostLogoutRedirectUris);
        if (existing is null)
        {
            await manager.CreateAsync(descriptor, cancellationToken);
            _logger.LogInformation("Seeded OpenIddict client '{ClientId}'.", OpenIddictOptions.WebClientId);
        }
        else
        {
            await manager.UpdateAsync(existing, descriptor, cancellationToken);
            _logger.LogInformation("Updated OpenIddict client '{ClientId}'.", OpenIddictOptions.WebClientId);
        }
    }

    /// <summary>
    /// Builds a public client with no secret, no grant types, and only the end-session endpoint
    /// permission. Its URIs are parsed with new Uri as for the other clients, so a malformed entry
    /// throws here.
    /// </summary>
    internal static OpenIddictApplicationDescriptor CreateWebClientDescriptor(IEnumerable<string> postLogoutRedirectUris)
    {
        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = OpenIddictOptions.WebClientId,
            ClientType = OpenIddictConstants.ClientTypes.Public,
            DisplayName = "ALDENO web",
            Permissions =
            {
                OpenIddictConstants.Permissions.Endpoints.EndSession,
            },
        };

        foreach (var uri in postLogoutRedirectUris)
            descriptor.PostLogoutRedirectUris.Add(new Uri(uri));

        return descriptor;
    }
}
