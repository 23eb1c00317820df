using System.Net;

namespace ALDENO.IpGeo;

/// <summary>Where an IP address is: its country (ISO 3166-1 alpha-2) and a point in it.</summary>
public record IpLocation(string CountryCode, double Latitude, double Longitude);

public interface IIpGeoLocator
{
    /// <summary>The location of the address; null when it is not known.</summary>
    IpLocation? Locate(IPAddress? address);
}
