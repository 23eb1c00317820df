/*
 * Holds one page of private messages, its paging information and the conversation participant.
 */
using ALDENO.Pagination;

namespace ALDENO.API.Models.Responses;

public record PrivateMesssagesPageResponse(
    List<PrivateMessageResponse> Messages,
    PageInfo PageInfo,
    PlayerResponse Participant);
