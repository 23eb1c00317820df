/*
 * Builds a PlaceCard from a place's HTML page with regular expressions and JsonNode, without an
 * HTML parser. Read takes the first JSON-LD object that looks like a place. It fills each field
 * from that object first and from meta tags, links or raw page text second. A field found nowhere
 * stays null.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ALDENO.Places;

/// <summary>What a place's page shows: its schema.org data (JSON-LD) first, then its Open Graph and place tags, links and texts.</summary>
public record PlaceCard(string? Url, string? Name, string? Address, string? Phone, string? Site, string? Telegram, string? OpeningHours,
    string? TimeZone, double? Latitude, double? Longitude)
{
    public static PlaceCard Read(string html)
    {
        var place = JsonLd(html);
        // og:title is split on " · " into name and address, e.g. "Club · 1 Main St" gives "Club"
        // and "1 Main St".
        var title = Meta(html, "og:title")?.Split(" · ");
        string? Text(string key) => place?[key] is JsonValue v ? v.ToString() : null;
        double? Geo(string key, string meta) => Number(place?["geo"]?[key]?.ToString()) ?? Number(Meta(html, meta));
        // A map image URL with center=lat,lon, the comma raw or as %2C, supplies coordinates when
        // neither JSON-LD nor the place:location tags do.
        var center = Regex.Match(Meta(html, "og:image") ?? "", @"center=(-?[\d.]+)(?:%2C|,)(-?[\d.]+)");
        var sameAs = (place?["sameAs"] as JsonArray)?.Select(s => s?.ToString()) ?? [Text("sameAs")];
        var site = Text("url");
        // The site is kept only when it is an absolute URL for which PlaceLinks.Provider returns
        // null. The Telegram link comes from sameAs first, then from any t.me link in the page.
        return new PlaceCard(
            Attribute(html, @"<link[^>]+rel=""canonical""[^>]*>", "href") ?? Meta(html, "og:url"),
            Text("name") ?? title?[0].Trim(),
            AddressOf(place?["address"]) ?? (title?.Length > 1 ? title[1].Trim() : null),
            Text("telephone") ?? (Regex.Match(html, @"href=""tel:([^""]+)""") is { Success: true } tel ? WebUtility.HtmlDecode(tel.Groups[1].Value) : null),
            site is not null && Uri.TryCreate(site, UriKind.Absolute, out var siteUri) && PlaceLinks.Provider(siteUri) is null ? site : null,
            sameAs.FirstOrDefault(s => s?.Contains("t.me/") == true) ?? (Regex.Match(html, @"https?://t\.me/[\w+]+") is { Success: true } t ? t.Value : null),
            place?["openingHours"] switch { JsonArray hours => string.Join("; ", hours), JsonValue hours => hours.ToString(), _ => null },
            Regex.Match(html, @"""time[zZ]one""\s*:\s*""([^""]+)""") is { Success: true } zone ? zone.Groups[1].Value : null,
            Geo("latitude", "place:location:latitude") ?? (center.Success ? Number(center.Groups[1].Value) : null),
            Geo("longitude", "place:location:longitude") ?? (center.Success ? Number(center.Groups[2].Value) : null));
    }

    // The first JSON-LD object that names a place (in a list or a @graph too).
    private static JsonObject? JsonLd(string html)
    {
        // Each script is matched lazily up to the first closing tag, across lines and ignoring
        // case; a script that fails to parse is skipped.
        foreach (Match script in Regex.Matches(html, @"<script[^>]+application/ld\+json[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            JsonNode? node;
            try { node = JsonNode.Parse(script.Groups[1].Value); }
            catch (System.Text.Json.JsonException) { continue; }
            // A top-level array is searched as it is, else its @graph array, else a copy of the
            // single node wrapped in a new array.
            var candidates = node is JsonArray list ? list : node?["@graph"] as JsonArray ?? new JsonArray(node?.DeepClone());
            if (candidates.OfType<JsonObject>().FirstOrDefault(o => o["name"] is not null && (o["address"] is not null || o["geo"] is not null)) is { } place)
                return place;
        }
        return null;
    }

    /// <summary>
    /// A postal address joins street, locality, region and country with ", " and skips blanks, e.g.
    /// "1 Main St, Springfield"; nothing left gives null.
    /// </summary>
    private static string? AddressOf(JsonNode? address) => address switch
    {
        JsonValue text => text.ToString(),
        JsonObject postal => string.Join(", ", new[] { "streetAddress", "addressLocality", "addressRegion", "addressCountry" }
            .Select(k => postal[k]?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } joined ? joined : null,
        _ => null,
    };

    private static string? Meta(string html, string property) =>
        Attribute(html, $@"<meta[^>]+(?:property|name)=""{Regex.Escape(property)}""[^>]*>", "content");

    /// <summary>
    /// The first tag matching the pattern wins; the attribute is then read from that tag alone and
    /// HTML-decoded.
    /// </summary>
    private static string? Attribute(string html, string tag, string attribute) =>
        Regex.Match(html, tag, RegexOptions.IgnoreCase) is { Success: true } m && Regex.Match(m.Value, $@"{attribute}=""([^""]*)""") is { Success: true } a
            ? WebUtility.HtmlDecode(a.Groups[1].Value) : null;

    /// <summary>
    /// The invariant culture keeps '.' as the decimal mark, so "55.75" gives 55.75 whatever the
    /// server culture.
    /// </summary>
    private static double? Number(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;
}
