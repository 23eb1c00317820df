using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

public class PlayerService(IPlayerRepository players) : IPlayerService
{
    public Task<PlayerModel?> GetPlayerAsync(int playerId, CancellationToken cancellationToken = default) =>
        players.GetPlayerAsync(playerId, includeGroups: true, cancellationToken: cancellationToken);
}
