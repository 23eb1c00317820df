/*
 * Body reporting geo-chat activity, with an optional location point.
 */
namespace ALDENO.API.Models.Requests;

public class GeoChatActivityRequest
{
    public GeoPoint? GeoPoint { get; set; }
}
