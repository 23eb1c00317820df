/*
 * One external rating entry: its system, sent as an enum name, with an optional name and link.
 */
using System.Text.Json.Serialization;
using ALDENO.Types;

namespace ALDENO.API.Models.Requests;

public class OtherRatingRequest
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public OtherRatingSystem System { get; set; }
    public string? Name { get; set; }
    public string? Url { get; set; }
}
