using System.Globalization;
using System.Text.RegularExpressions;
using ALDENO.Types;

namespace ALDENO.Places;

/// <summary>What a map link tells about its place.</summary>
public record PlaceLink(string? PlaceId, double? Latitude, double? Longitude, string? Name = null, string? Address = null);

/// <summary>The links of Google Maps, Yandex Maps, 2GIS, OpenStreetMap, Apple Maps and Waze.</summary>
public static partial class PlaceLinks
{
    /// <summary>The map service of the link, or null.</summary>
    public static MapProvider? Provider(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.ToLowerInvariant();
        if (host == "maps.app.goo.gl" || (host == "goo.gl" && path.StartsWith("/maps")) || host.StartsWith("maps.google.")
            || (HostIs(host, "google") && path.StartsWith("/maps")))
            return MapProvider.Google;
        if ((HostIs(host, "yandex") || HostIs(host, "ya")) && (path.StartsWith("/maps") || host.StartsWith("maps.")) || host.StartsWith("maps.yandex."))
            return MapProvider.Yandex;
        if (HostIs(host, "2gis") || host == "go.2gis.com") return MapProvider.TwoGis;
        if (host is "openstreetmap.org" or "www.openstreetmap.org" or "osm.org" or "www.osm.org") return MapProvider.OpenStreetMap;
        if (host is "maps.apple.com" or "maps.apple" or "collections.apple.com") return MapProvider.Apple;
        if (host is "waze.com" or "www.waze.com" or "ul.waze.com") return MapProvider.Waze;
        return null;
    }

    /// <summary>A link that only leads to the place's page: it has to be opened to be read.</summary>
    public static bool IsShortLink(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath;
        return host is "maps.app.goo.gl" or "go.2gis.com" || (host == "goo.gl" && path.StartsWith("/maps"))
               || (Provider(uri) == MapProvider.Yandex && path.Contains("/maps/-/")) || (host is "osm.org" or "www.osm.org" && path.StartsWith("/go/"))
               || (host == "maps.apple" && path.StartsWith("/p/"));
    }

    /// <summary>The place of a full link; null when the link is a route, a search or a map view.</summary>
    public static PlaceLink? Parse(MapProvider provider, Uri uri)
    {
        var path = Uri.UnescapeDataString(uri.AbsolutePath);
        var query = Query(uri);
        switch (provider)
        {
            case MapProvider.Google:
            {
                if (path.Contains("/maps/dir")) return null;
                var id = Match(uri.AbsoluteUri, @"!1s(0x[0-9a-f]+:0x[0-9a-f]+)") ?? Match(uri.AbsoluteUri, @"(ChIJ[\w-]+)") ?? query.GetValueOrDefault("cid");
                var (lat, lon) = Pair(Match(uri.AbsoluteUri, @"!3d(-?[\d.]+)!4d(-?[\d.]+)", all: true))
                                 ?? Pair(Match(path, @"@(-?[\d.]+),(-?[\d.]+)", all: true)) ?? (null, null);
                var name = Match(path, @"/maps/place/([^/@]+)")?.Replace('+', ' ');
                if (id is null && query.GetValueOrDefault("q") is { } q && Pair(Match(q, @"^(-?[\d.]+),\s*(-?[\d.]+)$", all: true)) is var (qLat, qLon))
                    return new PlaceLink(Id(qLat, qLon), qLat, qLon);
                if (id is null && name is null) return null;
                return new PlaceLink(id ?? Id(lat, lon) ?? name, lat, lon, name);
            }
            case MapProvider.Yandex:
            {
                if (query.ContainsKey("rtext")) return null;
                var id = Match(path, @"/org/(?:[^/]+/)?(\d+)") ?? query.GetValueOrDefault("oid") ?? Match(query.GetValueOrDefault("poi[uri]") ?? "", @"oid=(\d+)");
                var point = query.GetValueOrDefault("whatshere[point]") ?? query.GetValueOrDefault("pt");
                var (lon, lat) = Pair(Match(point ?? query.GetValueOrDefault("ll") ?? "", @"^(-?[\d.]+),(-?[\d.]+)", all: true)) ?? (null, null);
                if (id is null && point is null) return null;
                return new PlaceLink(id ?? Id(lat, lon), lat, lon);
            }
            case MapProvider.TwoGis:
            {
                if (path.Contains("/directions")) return null;
                var id = Match(path, @"/(?:firm|geo)/(\d+)");
                var (lon, lat) = Pair(Match(path, @"/(?:firm|geo)/\d+/(-?[\d.]+),(-?[\d.]+)", all: true))
                                 ?? Pair(Match(query.GetValueOrDefault("m") ?? "", @"^(-?[\d.]+),(-?[\d.]+)", all: true)) ?? (null, null);
                return id is null ? null : new PlaceLink(id, lat, lon);
            }
            case MapProvider.OpenStreetMap:
            {
                var id = Match(path, @"^/((?:node|way|relation)/\d+)");
                var (lat, lon) = Pair(query.GetValueOrDefault("mlat") is { } mlat ? $"{mlat},{query.GetValueOrDefault("mlon")}" : null) ?? (null, null);
                if (id is null && lat is null) return null;
                return new PlaceLink(id ?? Id(lat, lon), lat, lon);
            }
            case MapProvider.Apple:
            {
                if (query.ContainsKey("daddr") || query.ContainsKey("saddr")) return null;
                var id = query.GetValueOrDefault("auid") ?? query.GetValueOrDefault("place-id");
                var (lat, lon) = Pair(query.GetValueOrDefault("ll") ?? query.GetValueOrDefault("coordinate")) ?? (null, null);
                if (id is null && lat is null) return null;
                return new PlaceLink(id ?? Id(lat, lon), lat, lon, query.GetValueOrDefault("name") ?? query.GetValueOrDefault("q"), query.GetValueOrDefault("address"));
            }
            case MapProvider.Waze:
            {
                var to = query.GetValueOrDefault("to");
                var (lat, lon) = Pair(query.GetValueOrDefault("ll") ?? (to?.StartsWith("ll.") == true ? to[3..] : null))
                                 ?? (Match(path, @"^/ul/h([0-9b-hjkmnp-z]+)$") is { } hash ? GeoHash(hash) : (null, null));
                return lat is null ? null : new PlaceLink(Id(lat, lon), lat, lon);
            }
        }
        return null;
    }

    /// <summary>The first link in a text.</summary>
    public static Uri? FindLink(string text) =>
        LinkRegex().Match(text) is { Success: true } m && Uri.TryCreate(m.Value.TrimEnd('.', ',', ')', ';'), UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>"latitude, longitude" written in the text, outside its link.</summary>
    public static (double? Latitude, double? Longitude) FindCoordinates(string text) =>
        Pair(Match(LinkRegex().Replace(text, " "), @"(-?\d{1,2}\.\d+),\s*(-?\d{1,3}\.\d+)", all: true)) ?? (null, null);

    private static bool HostIs(string host, string name) => host.Split('.') is var parts && parts.Length >= 2 && parts[^2] == name
                                                             || host.StartsWith(name + ".") || host.Contains("." + name + ".");

    private static Dictionary<string, string> Query(Uri uri) =>
        uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1)?.Replace('+', ' ') ?? ""));

    private static string? Match(string text, string pattern, bool all = false) =>
        Regex.Match(text, pattern, RegexOptions.IgnoreCase) is { Success: true } m
            ? all ? string.Join(",", m.Groups.Cast<Group>().Skip(1).Select(g => g.Value)) : Uri.UnescapeDataString(m.Groups[1].Value)
            : null;

    private static (double?, double?)? Pair(string? text) =>
        text?.Split(',') is [var a, var b] && double.TryParse(a.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                                          && double.TryParse(b.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            ? (x, y) : null;

    private static string? Id(double? lat, double? lon) =>
        lat is null || lon is null ? null : string.Create(CultureInfo.InvariantCulture, $"{lat:0.######},{lon:0.######}");

    /// <summary>The centre of a geohash cell.</summary>
    private static (double?, double?) GeoHash(string hash)
    {
        double[] lat = [-90, 90], lon = [-180, 180];
        var even = true;
        foreach (var bit in hash.SelectMany(c => Enumerable.Range(0, 5).Select(i => ("0123456789bcdefghjkmnpqrstuvwxyz".IndexOf(c) >> (4 - i) & 1) == 1)))
        {
            var range = even ? lon : lat;
            range[bit ? 0 : 1] = (range[0] + range[1]) / 2;
            even = !even;
        }
        return (Math.Round((lat[0] + lat[1]) / 2, 6), Math.Round((lon[0] + lon[1]) / 2, 6));
    }

    [GeneratedRegex(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase)]
    private static partial Regex LinkRegex();
}
