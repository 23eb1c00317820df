/*
 * Maps data-provider game models into API responses, one per game, collected into a list.
 */
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Extensions
{
    public static class GameModelExtensions
    {
        public static List<GameResponse> ToGameList(this IEnumerable<GameModel> games)
        {
            return games.Select(g => new GameResponse(g)).ToList();
        }
    }
}
