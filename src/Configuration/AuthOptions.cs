/*
 * Holds the issuer, audience, token lifetimes and a secret string; GetSymmetricSecurityKey turns
 * the secret's UTF-8 bytes into a signing key.
 */
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace ALDENO.API.Configuration;

public class AuthOptions
{
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;

    public string SecretKey { get; set; } = string.Empty;

    public int TokenExpirationMinutes { get; set; } = default;
    public int RefreshTokenExpirationDays { get; set; } = default;

    /// <summary>
    /// A new key object is built on each call.
    /// </summary>
    public SymmetricSecurityKey GetSymmetricSecurityKey() =>
        new(Encoding.UTF8.GetBytes(SecretKey));
}
