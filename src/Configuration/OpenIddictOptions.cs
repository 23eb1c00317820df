using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Configuration;

/// <summary>
/// Configuration for the embedded OpenIddict authorization server. The API issues its own access tokens;
/// everything under OpenIddict configures the OAuth clients, the issuer, token lifetimes and the
/// signing/encryption certificates. Values come from configuration (appsettings / env) rather than being
/// hard-coded.
/// </summary>
public class OpenIddictOptions
{
    /// <summary>The public client_id the ALDENO web app uses against the embedded authorization server.</summary>
    public const string WebClientId = "aldeno-web";
    /// <summary>The login page the authorization server may redirect an unauthenticated /oauth/authorize request to. Blank when not configured.</summary>
    public string? WebLoginUrl { get; set; }
    /// <summary>The OAuth clients the API registers with the authorization server. Each entry becomes an OpenIddict application; a blank ClientSecret registers a public client (e.g. the SPA), a set secret a confidential client.</summary>
    public List<OpenIddictClientRegistration> Clients { get; set; } = new();
    /// <summary>Token issuer (the "iss" claim and the well-known configuration document base URL).</summary>
    [Required]
    public string Issuer { get; set; } = string.Empty;
    /// <summary>Exact-match post-logout redirect URIs registered for the web client.</summary>
    public List<string> WebPostLogoutRedirectUris { get; set; } = new();
    /// <summary>Access-token lifetime in minutes (default 60).</summary>
    [Range(1, int.MaxValue, ErrorMessage = "OpenIddictOptions.AccessTokenLifetimeMinutes must be greater than 0.")]
    public int AccessTokenLifetimeMinutes { get; set; } = 60;
    /// <summary>Refresh-token lifetime in days (default 14).</summary>
    [Range(1, int.MaxValue, ErrorMessage = "OpenIddictOptions.RefreshTokenLifetimeDays must be greater than 0.")]
    public int RefreshTokenLifetimeDays { get; set; } = 14;
    /// <summary>Data Protection key ring folder for in-flight authorization artefacts.</summary>
    public string? DataProtectionKeysPath { get; set; }
    /// <summary>Signing certificate path for the authorization server; configured together with the encryption certificate.</summary>
    public string? SigningCertificatePath { get; set; }
    /// <summary>Signing certificate password.</summary>
    public string? SigningCertificatePassword { get; set; }
    /// <summary>Encryption certificate path (paired with SigningCertificatePath).</summary>
    public string? EncryptionCertificatePath { get; set; }
    /// <summary>Encryption certificate password (paired with SigningCertificatePassword).</summary>
    public string? EncryptionCertificatePassword { get; set; }
}

/// <summary>One OAuth client registration (mirrors OpenIddict's OpenIddictApplicationDescriptor).</summary>
public class OpenIddictClientRegistration
{
    /// <summary>The stable public client_id (e.g. "aldeno-web").</summary>
    [Required]
    public string ClientId { get; set; } = string.Empty;
    /// <summary>Exact-match redirect URIs registered for the client.</summary>
    public List<string> RedirectUris { get; set; } = new();
    /// <summary>Exact-match post-logout redirect URIs registered for the client.</summary>
    public List<string> PostLogoutRedirectUris { get; set; } = new();
    /// <summary>Optional plaintext client secret (set for a confidential client; blank registers a public client).</summary>
    public string? ClientSecret { get; set; }
    /// <summary>Human-readable display name (optional).</summary>
    public string? DisplayName { get; set; }
}
