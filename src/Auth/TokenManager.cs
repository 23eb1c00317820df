/*
 * Issues signed JWT bearer tokens and random refresh tokens using the settings in AuthOptions, and
 * reads the e-mail and name from a Google-authenticated request. The public GetBearerToken gathers
 * the name, e-mail, player id and role claims. The private overload then signs those claims with
 * HMAC-SHA256 and adds the issuer, audience and expiry from the options. GoogleAuthenticateAsync
 * starts a Google challenge instead of returning data when the request lacks an authenticated
 * identity or an access token.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using ALDENO.DataProviders.Models;
using ALDENO.API.Configuration;
using Microsoft.Extensions.Options;

namespace ALDENO.API.Auth
{
    public class TokenManager : ITokenManager
    {
        private readonly AuthOptions _authOptions;
        private readonly IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// The roles come from the scoped IRoleResolver, reached through a scope of its own since this is a singleton.
        /// </summary>
        public TokenManager(AuthOptions authOptions, IServiceScopeFactory scopeFactory)
        {
            _authOptions = authOptions;
            _scopeFactory = scopeFactory;
        }



        public async Task<Dictionary<string, string?>?> GoogleAuthenticateAsync(HttpRequest request)
        {
            // Stays null when a challenge is issued, so a null result tells the caller no Google
            // data was read.
            Dictionary<string, string?>? result = null;

            // With no scheme given, this authenticates against the default authentication scheme.
            var authenticateResult = await request.HttpContext.AuthenticateAsync();
            // Any one failing check leads to the challenge: a failed result, no principal, no
            // authenticated identity, or an empty stored access_token.
            if (!authenticateResult.Succeeded || authenticateResult?.Principal is null ||
                !authenticateResult.Principal.Identities.Any(id => id.IsAuthenticated)
                || string.IsNullOrEmpty(authenticateResult.Properties.GetTokenValue("access_token")))
            {
                await request.HttpContext.ChallengeAsync(GoogleDefaults.AuthenticationScheme);
            }
            else
            {
                // Claims come from the first identity only; a missing e-mail or name claim becomes
                // a null value in the dictionary.
                var claims = authenticateResult.Principal.Identities.FirstOrDefault()?.Claims;
                var email = claims?.FirstOrDefault(c => c.Type == ClaimTypes.Email)?.Value;
                var name = claims?.FirstOrDefault(c => c.Type == ClaimTypes.Name)?.Value;
                result = new() {
                    { "email", email },
                    { "name", name },
                };
            }
            return result;
        }

        private string GetBearerToken(List<Claim> claims)
        {
            var issuer = _authOptions.Issuer;
            var audience = _authOptions.Audience;
            // Expiry is counted from the current UTC time; for example, a TokenExpirationMinutes
            // of 60 gives a token valid for one hour.
            var token = new JwtSecurityToken(
                issuer: issuer,
                audience: audience,
                claims: claims,
                expires: DateTime.UtcNow.AddMinutes(_authOptions.TokenExpirationMinutes),
                signingCredentials: new SigningCredentials(_authOptions.GetSymmetricSecurityKey(), SecurityAlgorithms.HmacSha256));
            var tokenHandler = new JwtSecurityTokenHandler();

            return tokenHandler.WriteToken(token);
        }

        public string GetBearerToken(PlayerModel user)
        {
            // A null name or e-mail becomes an empty string, so both claims are always present;
            // the player id is stored as a string in the "PlayerId" claim.
            List<Claim> claims = [
                new Claim(ClaimTypes.Name, user.Name ?? string.Empty),
                new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
                new Claim("PlayerId", user.Id.ToString())
            ];
            // The scope is disposed right after the roles are read, so the resolver lives only for
            // this call.
            using (var scope = _scopeFactory.CreateScope())
            {
                // Each role becomes a Role claim through its ToString text.
                claims.AddRange(scope.ServiceProvider.GetRequiredService<IRoleResolver>().GetRoles(user)
                    .Select(role => new Claim(ClaimTypes.Role, role.ToString())));
            }
            return GetBearerToken(claims);
        }

        public RefreshTokenModel GenerateRefreshToken()
        {
            // 64 bytes from the cryptographic generator encode to an 88-character Base64 string.
            var bytes = RandomNumberGenerator.GetBytes(64);
            var token = Convert.ToBase64String(bytes);
            // Expires and Created each read UtcNow separately; for example, a
            // RefreshTokenExpirationDays of 7 makes the token last one week.
            return new()
            {
                Token = token,
                Expires = DateTime.UtcNow.AddDays(_authOptions.RefreshTokenExpirationDays),
                Created = DateTime.UtcNow
            };
        }
    }
}
