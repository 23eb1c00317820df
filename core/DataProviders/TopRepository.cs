/*
 * Builds the rating tables and the chat roster behind the top pages. Hands filters by rating,
 * newbies and chat membership, and Ranked orders the result. The public methods return full lists
 * and leave paging and the caller's positions to TopAssembler. Distances come from
 * Geocoding.DistanceMeters, taking a player's place from his profile or else from his last game,
 * and game counts use only confirmed games that were not discarded.
 */
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders;

public class TopRepository(AldenoDbContext db) : ITopRepository
{
    public async Task<TopFull> GetTopAsync(int? chatId, PageInfo pageInfo, PlayerModel? targetPlayer, bool includeNewbies, bool includeImages,
        Point? location, double? distance, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<HandModel> list = await GetTopListAsync(chatId, includeNewbies, includeImages, cancellationToken);
        if (location != null && distance != null)
        {
            // Filters in memory after ranking and drops hands whose player has no place. Location
            // and distance must both be given, else the whole list is kept.
            list = list.Where(h => PlaceOf(h.Player) is { } place && Geocoding.DistanceMeters(location, place) <= distance).ToList();
        }
        return TopAssembler.BuildFull(list, pageInfo, targetPlayer);
    }

    public async Task<IReadOnlyList<HandModel>> GetTopListAsync(int? chatId, bool includeNewbies, bool includeImages,
        CancellationToken cancellationToken = default) =>
        await Ranked(Hands(chatId, includeNewbies, includeImages)).ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<(HandModel Hand, int Delta)>> GetTopActiveListAsync(int? chatId, int days, bool includeNewbies,
        bool includeImages, CancellationToken cancellationToken = default)
    {
        // The window counts back by confirm date, not submit date.
        var since = DateTime.UtcNow.AddDays(-days);
        var games = await ConfirmedGames().Where(g => g.ConfirmDate >= since)
            .Select(g => new { g.PlayerHand1Id, g.PlayerHand2Id, Delta1 = g.RatingNotApplied1 ? 0 : g.RatingDelta1, Delta2 = g.RatingNotApplied2 ? 0 : g.RatingDelta2 })
            .ToListAsync(cancellationToken);
        // Each game gives one delta to each of its two hands, 0 where the rating was not applied.
        // For example, games giving a hand +12 and -5 sum to 7.
        var deltas = games.Select(g => (Hand: g.PlayerHand1Id, Delta: g.Delta1)).Concat(games.Select(g => (Hand: g.PlayerHand2Id, Delta: g.Delta2)))
            .GroupBy(d => d.Hand).ToDictionary(d => d.Key, d => d.Sum(x => x.Delta));
        var handIds = deltas.Keys.ToList();
        // Only hands that played in the window are loaded, and the chat and newbie filters may
        // drop some of them. Every loaded id came from the dictionary's keys, so the lookup below
        // finds each one.
        var hands = await Ranked(Hands(chatId, includeNewbies, includeImages).Where(h => handIds.Contains(h.Id))).ToListAsync(cancellationToken);
        return hands.Select(h => (h, deltas[h.Id])).ToList();
    }

    public async Task<IReadOnlyDictionary<int, int>> GetChatGameCountsAsync(CancellationToken cancellationToken = default) =>
        await CountByChat(ConfirmedGames(), cancellationToken);

    public async Task<IReadOnlyList<TopChats>> GetChatRosterAsync(PlayerModel? player, CancellationToken cancellationToken = default)
    {
        var chats = await db.Set<ChatModel>().AsNoTracking().ToListAsync(cancellationToken);
        var members = await db.Set<PlayerChatModel>().AsNoTracking()
            .Join(db.Set<PlayerModel>(), m => m.PlayerId, p => p.Id, (m, p) => new { m.ChatId, p.Id, p.Location, p.LastGameLocation })
            .ToListAsync(cancellationToken);
        var from = PlaceOf(player);
        return chats.Select(chat =>
        {
            var chatMembers = members.Where(m => m.ChatId == chat.Id).ToList();
            // The caller is left out of his own chat's distances, and members with no place are
            // skipped. With no caller place, every distance is null.
            var distances = from is null ? [] : chatMembers.Where(m => m.Id != player!.Id)
                .Select(m => m.Location ?? m.LastGameLocation).OfType<Point>().Select(p => Geocoding.DistanceMeters(from, p)).ToList();
            // Distance is to the nearest other member, rounded to whole meters; members at 1520.4
            // m and 3100 m give 1520.
            return new TopChats
            {
                Id = chat.Id, Name = chat.Name, ChatLink = chat.ChatLink, Players = chatMembers.Count,
                Distance = distances.Count == 0 ? null : (int)Math.Round(distances.Min()),
            };
        }).ToList();
    }

    public async Task<IReadOnlyDictionary<int, int>> GetPlayerChatGameCountsAsync(int playerId, CancellationToken cancellationToken = default) =>
        await CountByChat(ConfirmedGames().Where(g => g.PlayerHand1.PlayerId == playerId || g.PlayerHand2.PlayerId == playerId), cancellationToken);

    /// <summary>Where a player is: the place of his profile, else that of his last game.</summary>
    internal static Point? PlaceOf(PlayerModel? player) => player?.Location ?? player?.LastGameLocation;

    private IQueryable<GameModel> ConfirmedGames() => db.Set<GameModel>().AsNoTracking().Where(g => g.ConfirmDate != null && g.DiscardedById == null);

    /// <summary>
    /// Games without a chat are not counted. A chat with no games is absent from the dictionary
    /// rather than 0.
    /// </summary>
    private static async Task<IReadOnlyDictionary<int, int>> CountByChat(IQueryable<GameModel> games, CancellationToken cancellationToken) =>
        await games.Where(g => g.ChatId != null).GroupBy(g => g.ChatId!.Value).Select(g => new { g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.Key, g => g.Count, cancellationToken);

    /// <summary>Rated hands, and with newbies the unrated hands that have played; of one chat's members when a chat is given.</summary>
    private IQueryable<HandModel> Hands(int? chatId, bool includeNewbies, bool includeImages)
    {
        // Rated hands are always kept; with newbies, unrated hands with at least one game are
        // added.
        var hands = db.Set<HandModel>().AsNoTracking().Where(h => h.IsRated || (includeNewbies && h.Games > 0));
        if (chatId != null)
        {
            // Membership is checked per player, so every qualifying hand of a member is listed.
            hands = hands.Where(h => db.Set<PlayerChatModel>().Any(c => c.ChatId == chatId && c.PlayerId == h.PlayerId));
        }
        return includeImages ? hands.Include(h => h.Player).ThenInclude(p => p!.Images) : hands.Include(h => h.Player);
    }

    /// <summary>
    /// Highest rating first, then most games, then lowest id, so ties keep a fixed order.
    /// </summary>
    private static IQueryable<HandModel> Ranked(IQueryable<HandModel> hands) =>
        hands.OrderByDescending(h => h.Rating).ThenByDescending(h => h.Games).ThenBy(h => h.Id);
}
