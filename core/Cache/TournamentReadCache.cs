using System.Collections.Concurrent;
using System.Globalization;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.Cache;

/// <summary>What a cached tournament was loaded with.</summary>
[Flags]
public enum TournamentIncludeFlags
{
    None = 0,
    Participants = 1,
    Matches = 2,
    Schema = 4,
}

/// <summary>
/// Read cache of tournament views and board pages, shared by the requests of one instance. Cached models are shared:
/// read them only. Every change of a tournament drops its views and every board page.
/// </summary>
public interface ITournamentReadCache
{
    Task<TournamentModel?> GetOrLoadAsync(int tournamentId, TournamentIncludeFlags include, Func<Task<TournamentModel?>> load);

    /// <summary>A board page: the page and size clamped (1.., 1..100), built on a miss.</summary>
    Task<(List<TItem> Items, PageInfo PageInfo)> GetOrBuildPageAsync<TItem>(string queryKey, int currentPage, int pageSize, bool mayContainActive,
        Func<int, int, Task<(List<TItem> Items, int TotalItems, DateTime MayChangeAfter)>> build);

    void Invalidate(int tournamentId);
}

public class TournamentReadCache(TimeProvider time) : ITournamentReadCache
{
    /// <summary>A tournament view lives this long; a page that may hold a running tournament shorter.</summary>
    public static readonly TimeSpan ViewLifetime = TimeSpan.FromMinutes(5), PageLifetime = TimeSpan.FromMinutes(1), ActivePageLifetime = TimeSpan.FromSeconds(15);

    private readonly ConcurrentDictionary<(int, TournamentIncludeFlags), (TournamentModel Value, DateTime Until)> _views = new();
    private readonly ConcurrentDictionary<string, (object Value, DateTime Until)> _pages = new();

    public async Task<TournamentModel?> GetOrLoadAsync(int tournamentId, TournamentIncludeFlags include, Func<Task<TournamentModel?>> load)
    {
        var now = time.GetUtcNow().UtcDateTime;
        if (_views.TryGetValue((tournamentId, include), out var hit) && hit.Until > now) return hit.Value;
        var loaded = await load();
        if (loaded is not null) _views[(tournamentId, include)] = (loaded, now + ViewLifetime);
        return loaded;
    }

    public async Task<(List<TItem> Items, PageInfo PageInfo)> GetOrBuildPageAsync<TItem>(string queryKey, int currentPage, int pageSize, bool mayContainActive,
        Func<int, int, Task<(List<TItem> Items, int TotalItems, DateTime MayChangeAfter)>> build)
    {
        int page = Math.Max(1, currentPage), size = Math.Clamp(pageSize, 1, 100);
        var key = $"{queryKey}|{page}|{size}";
        var now = time.GetUtcNow().UtcDateTime;
        if (_pages.TryGetValue(key, out var hit) && hit.Until > now) return ((List<TItem>, PageInfo))hit.Value;
        var (items, total, readAt) = await build(page, size);
        var result = (items, new PageInfo { CurrentPage = page, PageSize = size, TotalCount = total });
        _pages[key] = (result, readAt + (mayContainActive ? ActivePageLifetime : PageLifetime));
        return result;
    }

    public void Invalidate(int tournamentId)
    {
        foreach (var key in _views.Keys.Where(k => k.Item1 == tournamentId)) _views.TryRemove(key, out _);
        // A change can move the tournament onto any page of any filter.
        _pages.Clear();
    }
}

/// <summary>Keys of the board pages.</summary>
public static class TournamentFeedIndex
{
    /// <summary>
    /// The key of a board query. The time is taken to the minute (deadlines pass), an empty status list is no filter, and
    /// the caller is part of the key since drafts, "mine" and the cards depend on who asks.
    /// </summary>
    public static string QueryKeyFor(DateTime nowUtc, TournamentStatus? status, TournamentStatus[]? statuses, TournamentType? tournamentType,
        TournamentAccess? access, int? chatId, bool mine, bool hideExpired, bool hideEmptyCancelled, bool freeSeatsOnly, bool includeLadders,
        double? longitude, double? latitude, int requesterId = 0) =>
        string.Join('|', nowUtc.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture), status, string.Join(',', (statuses ?? []).Distinct().Order()),
            tournamentType, access, chatId, mine, hideExpired, hideEmptyCancelled, freeSeatsOnly, includeLadders,
            longitude?.ToString(CultureInfo.InvariantCulture), latitude?.ToString(CultureInfo.InvariantCulture), requesterId);
}
