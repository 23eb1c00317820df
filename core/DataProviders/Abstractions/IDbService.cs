using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

public interface IDbService
{
    /// <summary>
    /// The player's hand of this type with its owner and images, created when missing. Safe to call concurrently.
    /// Throws PlayerNotFoundException for an unknown player.
    /// </summary>
    Task<HandModel> GetOrCreatePlayerHandAsync(int playerId, HandType handType, CancellationToken cancellationToken = default);
}
