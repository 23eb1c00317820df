/*
 * Serves leaderboard data by putting a read cache in front of ITopRepository and passing the
 * cached lists to TopAssembler, which applies paging and the per-player overlay. GetTopAsync sends
 * location- or distance-filtered requests straight to the repository without caching. All other
 * requests go through GetTopWithChatIdAsync with a null chat id, which is the all-chats board.
 * Cache keys are built from the scope, the two flags and, for the active board, the day window, so
 * each combination gets its own entry. The chats board combines one cached per-chat game-count map
 * with a roster and per-player counts that are fetched on every call.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Services;
using ALDENO.Cache;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;
using NetTopologySuite.Geometries;

namespace ALDENO.API.Services;

public sealed class CachedTopService : ICachedTopService
{
    /// <summary>
    /// A shared empty map is used for anonymous callers, so BuildChats always receives a non-null
    /// dictionary and no allocation is made per call.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int> EmptyCounts = new Dictionary<int, int>();
    /// <summary>
    /// The counts map does not depend on the player or the page, so this single fixed key serves
    /// every caller.
    /// </summary>
    private const string ChatCountsKey = "top-chats:counts";

    private readonly ITopRepository _topRepository;
    private readonly IPlayerReadCache _cache;

    public CachedTopService(ITopRepository _topRepository, IPlayerReadCache _cache)
    {
        this._topRepository = _topRepository;
        this._cache = _cache;
    }

    public async Task<TopFull> GetTopAsync(PageInfo pageInfo, PlayerModel? targetPlayer,
        bool includeNewbies = false, bool includeImages = false,
        Point? location = null, double? distance = null,
        CancellationToken cancellationToken = default)
    {
        // Either value alone is enough to bypass the cache, because the cache keys contain neither
        // a location nor a distance.
        if (location != null || distance.HasValue)
        {
            return await _topRepository.GetTopAsync(null, pageInfo, targetPlayer, includeNewbies, includeImages,
                location, distance, cancellationToken);
        }

        // A null chat id selects the global board, whose key scope is "g".
        return await GetTopWithChatIdAsync(null, pageInfo, targetPlayer, includeNewbies, includeImages, cancellationToken);
    }

    public async Task<TopFull> GetTopWithChatIdAsync(int? chatId, PageInfo pageInfo, PlayerModel? targetPlayer,
        bool includeNewbies = false, bool includeImages = false, CancellationToken cancellationToken = default)
    {
        // Keyed on everything except `targetPlayer`: the list is identical for any caller; only the
        // overlaid StatsForPlayers row differs, and the assembler recomputes that per request.
        var list = await _cache.GetOrLoadAsync(
            FullKey(chatId, includeNewbies, includeImages),
            () => _topRepository.GetTopListAsync(chatId, includeNewbies, includeImages, cancellationToken));

        return TopAssembler.BuildFull(list, pageInfo, targetPlayer);
    }

    /// <summary>
    /// The day window is part of the key. For example, chat 5, 7 days, newbies on and images off
    /// gives "top-active:5:7:1:0".
    /// </summary>
    public async Task<TopActive> GetTopActiveWithChatIdAsync(int? chatId, int days, PageInfo pageInfo,
        PlayerModel? targetPlayer, bool includeNewbies = false, bool includeImages = false, CancellationToken cancellationToken = default)
    {
        var list = await _cache.GetOrLoadAsync(
            ActiveKey(chatId, days, includeNewbies, includeImages),
            () => _topRepository.GetTopActiveListAsync(chatId, days, includeNewbies, includeImages, cancellationToken));

        return TopAssembler.BuildActive(list, pageInfo, targetPlayer);
    }

    public async Task<(List<TopChats> ChatsList, PageInfo? PageInfo)> GetTopChatsAsync(PlayerModel? player,
        PageInfo pageInfo, CancellationToken cancellationToken = default)
    {
        // The shared counts map is cached, so concurrent callers share one fetch.
        IReadOnlyDictionary<int, int> totalGames = await _cache.GetOrLoadAsync(ChatCountsKey,
            () => _topRepository.GetChatGameCountsAsync(cancellationToken));

        // Roster stays uncached.
        var roster = await _topRepository.GetChatRosterAsync(player, cancellationToken);

        // Callers without a player get EmptyCounts instead of a repository call.
        IReadOnlyDictionary<int, int> playerGames = player != null
            ? await _topRepository.GetPlayerChatGameCountsAsync(player.Id, cancellationToken)
            : EmptyCounts;

        return TopAssembler.BuildChats(roster, totalGames, playerGames, pageInfo);
    }

    // ---- keys -------------------------------------------------------------

    // Scope is "g" for the all-chats board and the numeric chat id otherwise.
    private static string FullKey(int? chatId, bool includeNewbies, bool includeImages)
        => $"top-full:{Scope(chatId)}:{(includeNewbies ? '1' : '0')}:{(includeImages ? '1' : '0')}";

    private static string ActiveKey(int? chatId, int days, bool includeNewbies, bool includeImages)
        => $"top-active:{Scope(chatId)}:{days}:{(includeNewbies ? '1' : '0')}:{(includeImages ? '1' : '0')}";

    /// <summary>
    /// Chat 42 gives "42" and a null id gives "g". A numeric id can never be "g", so global and
    /// per-chat entries never share a key.
    /// </summary>
    private static string Scope(int? chatId) => chatId?.ToString() ?? "g";
}
