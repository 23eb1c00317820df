/*
 * One ranking page of positions, player positions and page info, built from either a TopFull or a
 * TopActive.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public record TopDeltaPageResponse(IEnumerable<TopPosition> Top, IEnumerable<int> PlayerPositions, PageInfo PageInfo)
{
    /// <summary>
    /// Key becomes the position and value the hand; full tops supply no rating delta, so it is
    /// null.
    /// </summary>
    public TopDeltaPageResponse(TopFull top) : this(
        top.Top.Select(t => new TopPosition(t.Key, new Hand(t.Value), null)),
        top.PlayerPositions,
        top.PageInfo)
    { }

    /// <summary>
    /// Active entries pair hand data (Item1) with a rating delta (Item2).
    /// </summary>
    public TopDeltaPageResponse(TopActive top) : this(
        top.Top.Select(t => new TopPosition(t.Key, new Hand(t.Value.Item1), t.Value.Item2)),
        top.PlayerPositions,
        top.PageInfo)
    { }
}

public record TopPosition(int Position, Hand Hand, int? RatingDelta);
