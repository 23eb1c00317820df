/*
 * Reads games for the game pages and checks the daily limit on games between two hands. Every read
 * goes through one untracked, split query that includes both hands with their players and images,
 * and the chat, so edits to the returned games are never saved back. Time comes from the injected
 * clock, which sets both the confirmation window and the one-day limit.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;

namespace ALDENO.DataProviders.Repositories;

public class GameRepository(AldenoDbContext db, TimeProvider time) : IGameRepository
{
    /// <summary>Games that two hands may register within one day.</summary>
    public const int GamesPerDayLimit = 10;

    private IQueryable<GameModel> Games => db.Set<GameModel>().AsNoTracking().AsSplitQuery()
        .Include(g => g.PlayerHand1).ThenInclude(h => h.Player).ThenInclude(p => p!.Images)
        .Include(g => g.PlayerHand2).ThenInclude(h => h.Player).ThenInclude(p => p!.Images)
        .Include(g => g.Chat);

    public async Task<(IEnumerable<GameModel> Games, PageInfo PageInfo)> GetLatestGamesAsync(int playerHandId,
        PageInfo pageInfo, bool computeTotalCount, CancellationToken cancellationToken = default)
    {
        var games = Games.Where(g => g.PlayerHand1Id == playerHandId || g.PlayerHand2Id == playerHandId);
        if (computeTotalCount)
        {
            pageInfo.TotalCount = await games.CountAsync(cancellationToken);
        }
        // Newest submitted first, with id breaking ties so pages stay stable; a page below 1
        // counts as page 1. For example, page 3 of size 20 skips 40 games.
        var page = await games.OrderByDescending(g => g.SubmitDate).ThenByDescending(g => g.Id)
            .Skip(Math.Max(pageInfo.CurrentPage - 1, 0) * pageInfo.PageSize).Take(pageInfo.PageSize).ToListAsync(cancellationToken);
        return (page, pageInfo);
    }

    public async Task<IEnumerable<GameModel>> GetUnconfirmedGamesAsync(int playerId, CancellationToken cancellationToken = default)
    {
        // Games submitted before the confirmation period began are left out, even if still
        // unconfirmed.
        var since = time.GetUtcNow().UtcDateTime - GameModel.ConfirmationPeriod;
        return await Games
            .Where(g => g.DiscardedById == null && g.ConfirmDate == null && g.SubmitDate >= since
                        && ((g.PlayerHand1.PlayerId == playerId && !g.IsConfirmed1)
                            || (g.PlayerHand2.PlayerId == playerId && !g.IsConfirmed2)))
            .OrderByDescending(g => g.SubmitDate)
            .ToListAsync(cancellationToken);
    }

    public Task<GameModel?> GetGameAsync(int gameId, CancellationToken cancellationToken = default) =>
        Games.FirstOrDefaultAsync(g => g.Id == gameId, cancellationToken);

    public async Task<int?> ValidateGamesLimitAsync(int hand1Id, int hand2Id, int score1, int score2)
    {
        var since = time.GetUtcNow().UtcDateTime.AddDays(-1);
        var count = await db.Set<GameModel>().CountAsync(g => g.DiscardedById == null && g.SubmitDate >= since
            && ((g.PlayerHand1Id == hand1Id && g.PlayerHand2Id == hand2Id) || (g.PlayerHand1Id == hand2Id && g.PlayerHand2Id == hand1Id)));
        // Null means the pair may still register; otherwise the count is returned. Both hand
        // orders are counted, so 10 games between A and B in the last day, in either order, return
        // 10.
        return count >= GamesPerDayLimit ? count : null;
    }
}
