using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

public class PlayerService(AldenoDbContext db) : IPlayerService
{
    // Other ratings come with the players' area (issue 4); here they are not loaded yet.
    public Task<PlayerModel?> GetPlayerAsync(int playerId, bool includePrivateData = true, bool includePlayersChats = true,
        bool includeOtherRatings = true, CancellationToken cancellationToken = default)
    {
        IQueryable<PlayerModel> players = db.Players.AsNoTracking();
        if (includePrivateData)
        {
            players = players.Include(p => p.Hands).Include(p => p.Images);
        }
        if (includePlayersChats)
        {
            players = players.Include(p => p.PlayersChats).ThenInclude(c => c.Chat);
        }
        return players.AsSplitQuery().FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);
    }

    public Task UpdatePlayerLocationAsync(int playerId, Point location, CancellationToken cancellationToken = default) =>
        db.Players.Where(p => p.Id == playerId).ExecuteUpdateAsync(s => s.SetProperty(p => p.Location, location), cancellationToken);
}
