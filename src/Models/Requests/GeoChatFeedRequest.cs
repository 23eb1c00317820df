/*
 * Geo-chat feed query with an optional Before value, a Take of 50 by default and an optional
 * location.
 */
using System.ComponentModel;

namespace ALDENO.API.Models.Requests;

public class GeoChatFeedRequest
{
    public int? Before { get; set; }

    [DefaultValue(50)]
    public int Take { get; set; } = 50;
    public GeoPoint? GeoPoint { get; set; }
}
