using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses
{
    /// <summary>
    /// Represents a paginated response containing a ranked collection of hand data, associated player positions, and
    /// pagination information.
    /// </summary>
    /// <remarks>This response is typically used to display a leaderboard or ranking of hands, along with the
    /// positions of corresponding players and navigation metadata for pagination. All properties reflect the state of
    /// the data for the specific page returned.</remarks>
    /// <param name="Top">A dictionary mapping keys to their respective hand data for the current page.</param>
    /// <param name="PlayerPositions">A collection of player positions for the current page.</param>
    /// <param name="PageInfo">Pagination information describing the current page, total number of pages, and related navigation details.</param>
    public record TopPageResponse(
        Dictionary<int, Hand> Top,
        IEnumerable<int> PlayerPositions,
        PageInfo PageInfo)
    {
        /// <summary>
        /// Initializes a new instance of the TopPageResponse class from the specified TopFull object.
        /// </summary>
        /// <param name="top">The TopFull instance containing the source data used to construct the response. Cannot be null.</param>
        public TopPageResponse(TopFull top) : this
        (
            Top: top.Top.ToDictionary(kvp => kvp.Key, kvp => new Hand(kvp.Value)),
            PlayerPositions: top.PlayerPositions,
            PageInfo: top.PageInfo
        )
        { }
    }
}
