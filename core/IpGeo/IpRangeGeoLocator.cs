using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace ALDENO.IpGeo;

public class IpGeoOptions
{
    /// <summary>
    /// CSV file of IP ranges, one "first,last,country,latitude,longitude" a line ('#' starts a comment), relative to the
    /// content root; empty means no address is known.
    /// </summary>
    public string RangesFile { get; set; } = string.Empty;
}

/// <summary>Looks addresses up in the ranges file of <see cref="IpGeoOptions"/>, read once.</summary>
public class IpRangeGeoLocator : IIpGeoLocator
{
    private readonly (UInt128 First, UInt128 Last, IpLocation Location)[] _ranges;

    public IpRangeGeoLocator(IOptions<IpGeoOptions> options, IHostEnvironment environment)
    {
        var file = options.Value.RangesFile;
        _ranges = string.IsNullOrWhiteSpace(file)
            ? []
            : File.ReadLines(Path.Combine(environment.ContentRootPath, file))
                .Select(l => l.Split('#')[0].Trim())
                .Where(l => l.Length > 0)
                .Select(l => l.Split(',', StringSplitOptions.TrimEntries))
                .Select(f => (ToNumber(IPAddress.Parse(f[0])), ToNumber(IPAddress.Parse(f[1])),
                    new IpLocation(f[2].ToUpperInvariant(), double.Parse(f[3], CultureInfo.InvariantCulture),
                        double.Parse(f[4], CultureInfo.InvariantCulture))))
                .OrderBy(r => r.Item1)
                .ToArray();
    }

    public IpLocation? Locate(IPAddress? address)
    {
        if (address is null)
        {
            return null;
        }
        var number = ToNumber(address);
        // The last range starting at or before the address holds it when it also ends at or after it.
        int low = 0, high = _ranges.Length - 1, found = -1;
        while (low <= high)
        {
            var middle = (low + high) / 2;
            if (_ranges[middle].First <= number)
            {
                found = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }
        return found >= 0 && _ranges[found].Last >= number ? _ranges[found].Location : null;
    }

    /// <summary>IPv4 addresses count as their IPv4-mapped IPv6 form, so both kinds share one number line.</summary>
    private static UInt128 ToNumber(IPAddress address) => BinaryPrimitives.ReadUInt128BigEndian(address.MapToIPv6().GetAddressBytes());
}
