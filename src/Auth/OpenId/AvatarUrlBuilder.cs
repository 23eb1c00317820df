using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Auth.OpenId;

public static class AvatarUrlBuilder
{
    /// <summary>
    /// Absolute URL for the player's avatar, or null when they have none — a player without an
    /// avatar is normal, not an error.
    /// </summary>
    public static string Build(PlayerModel player, string issuer)
    {
        var path = PlayerResponse.GetAvatarPath(player.Images);
        // A trailing slash on the issuer is dropped so the URL does not get a double slash.
        return string.IsNullOrEmpty(path) ? null : $"{issuer.TrimEnd('/')}/{path}";
    }
}
