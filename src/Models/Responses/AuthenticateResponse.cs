/*
 * Bundles an authentication result: the player's id, the JWT and refresh tokens, and a profile
 * built from the same PlayerModel.
 */
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Models.Responses;

public class AuthenticateResponse
{
    public AuthenticateResponse(PlayerModel user, string jwtToken, string refreshToken)
    {
        PlayerId = user.Id;
        JwtToken = jwtToken;
        RefreshToken = refreshToken;

        Profile = new PlayerProfileResponse(user);
    }

    public int PlayerId { get; set; }

    public string JwtToken { get; set; }

    public string RefreshToken { get; set; }

    public PlayerProfileResponse Profile { get; set; }
}
