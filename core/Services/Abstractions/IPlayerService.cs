using ALDENO.DataProviders.Models;

namespace ALDENO.Services.Abstractions;

public interface IPlayerService
{
    /// <summary>A player, by default with everything: hands and images (private data) and chats; null when there is none.</summary>
    Task<PlayerModel?> GetPlayerAsync(int playerId, bool includePrivateData = true, bool includePlayersChats = true,
        bool includeOtherRatings = true, CancellationToken cancellationToken = default);
}
