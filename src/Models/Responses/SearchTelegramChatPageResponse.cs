using ALDENO.Pagination;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Models.Responses
{
    /// <summary>
    /// Represents a paginated response containing a collection of chat search results and pagination metadata.
    /// </summary>
    /// <param name="Chats">The collection of chat search results included in this page. Each item represents a chat matching the search
    /// criteria.</param>
    /// <param name="PageInfo">Pagination information describing the current page, total pages, and related navigation details.</param>
    public record SearchTelegramChatPageResponse(IEnumerable<TopChats> Chats, PageInfo PageInfo);
}
