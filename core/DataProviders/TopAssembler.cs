using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders;

/// <summary>Pages a whole table and finds the asked-for player's positions in it.</summary>
public static class TopAssembler
{
    public static TopFull BuildFull(IReadOnlyList<HandModel> list, PageInfo pageInfo, PlayerModel? targetPlayer) => new()
    {
        Top = Page(list, pageInfo).ToDictionary(p => p.Position, p => p.Item),
        PlayerPositions = Positions(list, h => h.PlayerId, targetPlayer),
        PageInfo = pageInfo,
    };

    public static TopActive BuildActive(IReadOnlyList<(HandModel Hand, int Delta)> list, PageInfo pageInfo, PlayerModel? targetPlayer) => new()
    {
        Top = Page(list, pageInfo).ToDictionary(p => p.Position, p => (p.Item.Hand, (int?)p.Item.Delta)),
        PlayerPositions = Positions(list, h => h.Hand.PlayerId, targetPlayer),
        PageInfo = pageInfo,
    };

    /// <summary>Nearest chats first; chats of unknown distance after them, the caller's most played and then the most played first.</summary>
    public static (List<TopChats> ChatsList, PageInfo? PageInfo) BuildChats(IReadOnlyList<TopChats> roster, IReadOnlyDictionary<int, int> totalGames,
        IReadOnlyDictionary<int, int> playerGames, PageInfo pageInfo)
    {
        foreach (var chat in roster)
        {
            chat.Games = totalGames.GetValueOrDefault(chat.Id);
            chat.PlayerGames = playerGames.GetValueOrDefault(chat.Id);
        }
        var ordered = roster.OrderBy(c => c.Distance is null).ThenBy(c => c.Distance)
            .ThenByDescending(c => c.PlayerGames).ThenByDescending(c => c.Games).ThenByDescending(c => c.Players).ThenBy(c => c.Id).ToList();
        return (Page(ordered, pageInfo).Select(p => p.Item).ToList(), pageInfo);
    }

    /// <summary>The page's items with their 1-based positions in the whole list; the total is written to the page info.</summary>
    internal static IEnumerable<(int Position, T Item)> Page<T>(IReadOnlyList<T> list, PageInfo pageInfo)
    {
        pageInfo.TotalCount = list.Count;
        var skip = Math.Max(0, (pageInfo.CurrentPage - 1) * pageInfo.PageSize);
        return list.Skip(skip).Take(Math.Max(0, pageInfo.PageSize)).Select((item, i) => (skip + i + 1, item));
    }

    private static List<int> Positions<T>(IReadOnlyList<T> list, Func<T, int> playerId, PlayerModel? targetPlayer) =>
        targetPlayer is null ? [] : list.Select((item, i) => (item, i)).Where(x => playerId(x.item) == targetPlayer.Id).Select(x => x.i + 1).ToList();
}
