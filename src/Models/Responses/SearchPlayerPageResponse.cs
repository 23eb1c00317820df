using ALDENO.Pagination;

namespace ALDENO.API.Models.Responses
{
    /// <summary>
    /// Represents a paginated response containing a collection of player search results along with pagination information.
    /// </summary>
    /// <remarks>This response is typically used to encapsulate search results for players, enabling efficient
    /// navigation through large result sets by including both the player data and details about the current page and
    /// total available pages.</remarks>
    public record SearchPlayerPageResponse(IEnumerable<SearchPlayerResponse> Players, PageInfo PageInfo);
}
