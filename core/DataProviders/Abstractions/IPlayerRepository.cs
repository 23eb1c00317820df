using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders.Abstractions;

public interface IPlayerRepository
{
    /// <summary>A player with hands, images and chats; roles when asked for.</summary>
    Task<PlayerModel?> GetPlayerAsync(int playerId, bool asTracking = false, bool includeGroups = false, bool includeRoles = false,
        CancellationToken cancellationToken = default);
}
