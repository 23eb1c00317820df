/*
 * Holds one page of game responses together with its paging information.
 */
using ALDENO.Pagination;

namespace ALDENO.API.Models.Responses;

public record GamesPageResponse(List<GameResponse> Games, PageInfo PageInfo);
