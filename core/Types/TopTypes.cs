using ALDENO.DataProviders.Models;
using ALDENO.Pagination;

namespace ALDENO.Types;

/// <summary>The window of the activity table; each value is its number of days. None is the chat table without deltas.</summary>
public enum TopInterval
{
    None = 0,
    Day = 1,
    Week = 7,
    Month = 30,
    Year = 365,
}

/// <summary>One page of a rating table: hands by their position, and the positions of the asked-for player's hands.</summary>
public class TopFull
{
    public IDictionary<int, HandModel> Top { get; set; } = new Dictionary<int, HandModel>();
    public IEnumerable<int> PlayerPositions { get; set; } = [];
    public PageInfo PageInfo { get; set; } = new();
}

/// <summary>One page of the activity table: each hand with its rating change over the interval.</summary>
public class TopActive
{
    public IDictionary<int, (HandModel, int?)> Top { get; set; } = new Dictionary<int, (HandModel, int?)>();
    public IEnumerable<int> PlayerPositions { get; set; } = [];
    public PageInfo PageInfo { get; set; } = new();
}

/// <summary>A found player and his distance in metres from the search point (null without a point or a known place).</summary>
public record SearchPlayerResults(PlayerModel Player, int? Distance);
