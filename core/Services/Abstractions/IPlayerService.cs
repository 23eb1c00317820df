using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;

namespace ALDENO.Services.Abstractions;

public interface IPlayerService
{
    /// <summary>A player, by default with everything: hands and images (private data), chats and other ratings.</summary>
    Task<PlayerModel?> GetPlayerAsync(int playerId, bool includePrivateData = true, bool includePlayersChats = true,
        bool includeOtherRatings = true, CancellationToken cancellationToken = default);

    /// <summary>Stores the place the player was last seen at as his location.</summary>
    Task UpdatePlayerLocationAsync(int playerId, Point location, CancellationToken cancellationToken = default);
}
