using ALDENO.Cache;

namespace ALDENO.API.Models.Tournaments;

public static class TournamentsPageCache
{
    /// <summary>A board page of list cards through the read cache, which clamps the page and size and builds on a miss.</summary>
    public static async Task<TournamentsPageResponse> GetOrBuildListPageAsync(this ITournamentReadCache cache, string queryKey, int currentPage,
        int pageSize, bool mayContainActive, Func<int, int, Task<(List<TournamentListItem> Items, int TotalItems, DateTime MayChangeAfter)>> build)
    {
        var (items, pageInfo) = await cache.GetOrBuildPageAsync(queryKey, currentPage, pageSize, mayContainActive, build);
        return new TournamentsPageResponse(items, pageInfo);
    }
}
