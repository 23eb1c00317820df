/*
 * Carries a list of rating history points, which starts empty rather than null.
 */
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Models.Responses;

public class RatingHistoryResponse
{
    public IList<RatingPoint> RatingHistory { get; set; } = new List<RatingPoint>();
}
