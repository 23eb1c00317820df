/*
 * Body carrying a single geo-chat radius setting in kilometres.
 */
namespace ALDENO.API.Models.Requests;

public class GeoChatSettingsRequest
{
    public int RadiusKm { get; set; }
}
