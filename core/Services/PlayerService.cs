using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

public class PlayerService(IPlayerRepository players, AldenoDbContext db) : IPlayerService
{
    public Task<PlayerModel?> GetPlayerAsync(int playerId, bool includePrivateData = true, bool includePlayersChats = true,
        bool includeOtherRatings = true, CancellationToken cancellationToken = default) =>
        players.GetPlayerAsync(playerId, includeGroups: includePlayersChats, cancellationToken: cancellationToken);

    public Task UpdatePlayerLocationAsync(int playerId, Point location, CancellationToken cancellationToken = default) =>
        db.Players.Where(p => p.Id == playerId).ExecuteUpdateAsync(s => s.SetProperty(p => p.Location, location), cancellationToken);
}
