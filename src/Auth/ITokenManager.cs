/*
 * Declares the token operations: making refresh tokens, making a signed bearer token for a player,
 * and reading a Google sign-in from a request.
 */
using Microsoft.AspNetCore.Http;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Auth
{
    public interface ITokenManager
    {
        RefreshTokenModel GenerateRefreshToken();
        string GetBearerToken(PlayerModel user);
        Task<Dictionary<string, string?>?> GoogleAuthenticateAsync(HttpRequest request);
    }
}
