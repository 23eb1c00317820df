using ALDENO.DataProviders.Models;

namespace ALDENO.Services.Abstractions;

public interface IPlayerService
{
    /// <summary>A player with hands, images and chats; null when there is none.</summary>
    Task<PlayerModel?> GetPlayerAsync(int playerId, CancellationToken cancellationToken = default);
}
