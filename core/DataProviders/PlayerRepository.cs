/*
 * Loads one player by id. Hands and images are always included; chats and roles are included only
 * on request.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders;

public class PlayerRepository(AldenoDbContext db) : IPlayerRepository
{
    public Task<PlayerModel?> GetPlayerAsync(int playerId, bool asTracking = false, bool includeGroups = false,
        bool includeRoles = false, CancellationToken cancellationToken = default)
    {
        IQueryable<PlayerModel> players = db.Players.Include(p => p.Hands).Include(p => p.Images);
        if (includeGroups)
        {
            players = players.Include(p => p.PlayersChats).ThenInclude(c => c.Chat);
        }
        if (includeRoles)
        {
            players = players.Include(p => p.Roles);
        }
        // Untracked by default, so edits to the returned player are not saved by SaveChanges
        // unless the caller asks for tracking.
        if (!asTracking)
        {
            players = players.AsNoTracking();
        }
        // The split query keeps the several collection includes from multiplying rows. The result
        // is null when no player has the id.
        return players.AsSplitQuery().FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);
    }
}
