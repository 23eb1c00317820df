/*
 * Builds a search result from SearchPlayerResults, wrapping its player in a PlayerResponse and
 * copying its distance.
 */
using System.ComponentModel;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public class SearchPlayerResponse
{
    public SearchPlayerResponse(SearchPlayerResults searchPlayerResults)
    {
        Player = new PlayerResponse(searchPlayerResults.Player);
        Distance = searchPlayerResults.Distance;
    }
    public PlayerResponse Player { get; }
    /// <summary>
    /// Records null as this property's default in component metadata.
    /// </summary>
    [DefaultValue(null)]
    public int? Distance { get; }
}
