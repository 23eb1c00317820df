/*
 * Where the venues origin comes from: the device or the IP.
 */
namespace ALDENO.API.Models.Venues;

public enum VenuesOriginKind
{
    Device,
    Ip
}
