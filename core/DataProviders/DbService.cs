/*
 * Implements the data service: it finds or creates a player's hand on the context, runs the name
 * search, and builds rating-table and chat-list pages with TopAssembler from ITopRepository lists.
 * A semaphore lets one GetOrCreatePlayerHandAsync at a time run on this instance's context. The
 * search loads only ids and sort keys, ranks and pages them in memory, then loads full players
 * just for the page.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders;

public class DbService(AldenoDbContext db, ITopRepository top) : IDbService
{
    // One context serves the scope, and it runs one query at a time.
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<HandModel> GetOrCreatePlayerHandAsync(int playerId, HandType handType, CancellationToken cancellationToken = default)
    {
        // Only this instance's calls are made to wait; concurrent requests in other scopes are
        // caught by the unique index on player and hand type.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var hand = await FindHandAsync(playerId, handType, cancellationToken);
            if (hand is not null)
            {
                return hand;
            }
            // Checking the player first makes an unknown id raise PlayerNotFoundException rather
            // than fail on the insert.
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
            // Detaching stops a later SaveChangesAsync from retrying this insert. The reload then
            // returns the stored row, untracked, with its Player and Images.
            db.Entry(created).State = EntityState.Detached;
            // If no row can be found even after the insert attempt, the call ends with
            // PlayerNotFoundException.
            return await FindHandAsync(playerId, handType, cancellationToken) ?? throw new PlayerNotFoundException(playerId);
        }
        finally
        {
            _lock.Release();
        }
    }

    public Task<TopFull> GetTopAsync(int? chatId, PageInfo pageInfo, PlayerModel? targetPlayer, bool includeNewbies, bool includeImages,
        Point? location, double? distance, CancellationToken cancellationToken = default) =>
        top.GetTopAsync(chatId, pageInfo, targetPlayer, includeNewbies, includeImages, location, distance, cancellationToken);

    /// <summary>
    /// Forwards the same call as GetTopAsync; the two methods differ only in name.
    /// </summary>
    public Task<TopFull> GetTopWithChatIdAsync(int? chatId, PageInfo pageInfo, PlayerModel? targetPlayer, bool includeNewbies, bool includeImages,
        Point? location, double? distance, CancellationToken cancellationToken = default) =>
        top.GetTopAsync(chatId, pageInfo, targetPlayer, includeNewbies, includeImages, location, distance, cancellationToken);

    /// <summary>
    /// The whole active list is fetched, and TopAssembler.BuildActive turns it into the page, using
    /// pageInfo and the target player.
    /// </summary>
    public async Task<TopActive> GetTopActiveWithChatIdAsync(int? chatId, int days, PageInfo pageInfo, PlayerModel? targetPlayer,
        bool includeNewbies, bool includeImages, CancellationToken cancellationToken = default) =>
        TopAssembler.BuildActive(await top.GetTopActiveListAsync(chatId, days, includeNewbies, includeImages, cancellationToken), pageInfo, targetPlayer);

    public async Task<(IEnumerable<SearchPlayerResults>, PageInfo)> SearchByName(string searchString, PageInfo pageInfo, bool includeChats,
        bool includePlayers, bool includeEmptyPlayers, Point? point, IEnumerable<int> excludedUserIds,
        CancellationToken cancellationToken = default)
    {
        // includeChats only decides whether each found player's chats are loaded, so without
        // players the result is empty with a total of 0.
        if (!includePlayers)
        {
            pageInfo.TotalCount = 0;
            return ([], pageInfo);
        }
        var excluded = excludedUserIds.ToList();
        var found = await db.Players.AsNoTracking()
            .Where(p => !excluded.Contains(p.Id) && (includeEmptyPlayers || p.Hands.Any(h => h.Games > 0)))
            .Where(p => (p.Name != null && Regex.IsMatch(p.Name, searchString)) || (p.CustomName != null && Regex.IsMatch(p.CustomName, searchString))
                        || (p.TelegramUsername != null && Regex.IsMatch(p.TelegramUsername, searchString)))
            .Select(p => new { p.Id, p.Location, p.LastGameLocation, Games = p.Hands.Sum(h => h.Games) })
            .ToListAsync(cancellationToken);
        // A player's place is Location, else LastGameLocation, and distance is rounded to whole
        // metres. Players with a distance come first, nearest first, then ties go to more games,
        // then the lower id. For example, A at 1200 m with 3 games, B at 1200 m with 10 games and
        // C with no place give the order B, A, C.
        var ranked = found
            .Select(p => (p.Id, p.Games, Distance: point is not null && (p.Location ?? p.LastGameLocation) is { } place
                ? (int?)Math.Round(Geocoding.DistanceMeters(point, place)) : null))
            .OrderBy(p => p.Distance is null).ThenBy(p => p.Distance).ThenByDescending(p => p.Games).ThenBy(p => p.Id).ToList();
        // Page slices the ranked list according to pageInfo; each entry's Item is the ranked
        // tuple.
        var page = TopAssembler.Page(ranked, pageInfo).Select(p => p.Item).ToList();

        var ids = page.Select(p => p.Id).ToList();
        IQueryable<PlayerModel> players = db.Players.AsNoTracking().Include(p => p.Hands).Include(p => p.Images);
        if (includeChats)
        {
            players = players.Include(p => p.PlayersChats).ThenInclude(c => c.Chat);
        }
        // AsSplitQuery runs one query per included collection, which avoids joining hands, images
        // and chats into one wide result.
        var loaded = await players.AsSplitQuery().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, cancellationToken);
        // The loaded rows come back keyed by id, and looking each one up keeps the ranked order.
        return (page.Select(p => new SearchPlayerResults(loaded[p.Id], p.Distance)).ToList(), pageInfo);
    }

    public async Task<(IEnumerable<TopChats>, PageInfo)> GetTopChatsAsync(PlayerModel player, PageInfo pageInfo, CancellationToken cancellationToken = default)
    {
        // The roster and the two game-count maps come from three calls made one after another on
        // the same context; BuildChats ranks and pages them.
        var roster = await top.GetChatRosterAsync(player, cancellationToken);
        var (chats, page) = TopAssembler.BuildChats(roster, await top.GetChatGameCountsAsync(cancellationToken),
            await top.GetPlayerChatGameCountsAsync(player.Id, cancellationToken), pageInfo);
        // When BuildChats gives no page info, the caller's pageInfo is returned.
        return (chats, page ?? pageInfo);
    }

    /// <summary>
    /// Returns the hand untracked, with its player and the player's images, in the shape
    /// GetOrCreatePlayerHandAsync returns in both of its paths.
    /// </summary>
    private Task<HandModel?> FindHandAsync(int playerId, HandType handType, CancellationToken cancellationToken) =>
        db.Set<HandModel>().AsNoTracking().Include(h => h.Player).ThenInclude(p => p!.Images)
            .FirstOrDefaultAsync(h => h.PlayerId == playerId && h.HandType == handType, cancellationToken);
}
