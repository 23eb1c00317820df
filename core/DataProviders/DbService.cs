using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;

namespace ALDENO.DataProviders;

public class DbService(AldenoDbContext db) : IDbService
{
    // One context serves the scope, and it runs one query at a time.
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<HandModel> GetOrCreatePlayerHandAsync(int playerId, HandType handType, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var hand = await FindHandAsync(playerId, handType, cancellationToken);
            if (hand is not null)
            {
                return hand;
            }
            if (!await db.Set<PlayerModel>().AnyAsync(p => p.Id == playerId, cancellationToken))
            {
                throw new PlayerNotFoundException(playerId);
            }

            var created = new HandModel { PlayerId = playerId, HandType = handType };
            db.Add(created);
            try
            {
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException)
            {
                // Another request created the same hand first.
            }
            db.Entry(created).State = EntityState.Detached;
            return await FindHandAsync(playerId, handType, cancellationToken) ?? throw new PlayerNotFoundException(playerId);
        }
        finally
        {
            _lock.Release();
        }
    }

    private Task<HandModel?> FindHandAsync(int playerId, HandType handType, CancellationToken cancellationToken) =>
        db.Set<HandModel>().AsNoTracking().Include(h => h.Player).ThenInclude(p => p!.Images)
            .FirstOrDefaultAsync(h => h.PlayerId == playerId && h.HandType == handType, cancellationToken);
}
