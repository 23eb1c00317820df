/*
 * Outgoing external rating entry, with its system serialized as an enum name.
 */
using System.Text.Json.Serialization;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public class OtherRatingResponse
{
    public OtherRatingResponse(PlayerOtherRatingModel model)
    {
        System = model.System;
        Name = model.Name;
        Url = model.Url;
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public OtherRatingSystem System { get; set; }
    public string Name { get; set; } = null!;
    public string Url { get; set; } = null!;

    /// <summary>
    /// Sorts by SortOrder before mapping, so ratings come out in stored order whatever the input
    /// order; an empty input gives an empty list.
    /// </summary>
    internal static List<OtherRatingResponse> From(IEnumerable<PlayerOtherRatingModel> ratings) =>
        ratings.OrderBy(r => r.SortOrder).Select(r => new OtherRatingResponse(r)).ToList();
}
