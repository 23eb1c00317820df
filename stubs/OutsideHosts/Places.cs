// Stand-in for the map services' short links (maps.app.goo.gl, yandex.ru/maps/-/..., go.2gis.com, ...): GET /places/{host}/{path}
// serves the place page that the short link leads to, built from places.json beside this file in the language of the
// request's Accept-Language (else English). The page names the full link (canonical) and carries the place as schema.org
// JSON-LD and Open Graph tags. An unknown link answers 404.
using System.Net;
using System.Text.Json.Nodes;

static class Places
{
    public static IResult Page(HttpRequest req, string host, string? path, string directory)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(directory, "places.json")))!.AsObject();
        if (data[$"{host}/{path}{req.QueryString}"] is not JsonObject place)
        {
            return Results.Content("<html><body><h1>404 Not Found</h1></body></html>", "text/html", statusCode: 404);
        }

        var language = req.GetTypedHeaders().AcceptLanguage.OrderByDescending(l => l.Quality ?? 1).Select(l => l.Value.Value?[..2])
            .FirstOrDefault(l => l is not null && place["name"]?[l] is not null) ?? "en";
        string? Text(string key) => place[key] is JsonObject texts ? (string?)texts[language] : (string?)place[key];
        var card = new JsonObject
        {
            ["@context"] = "https://schema.org", ["@type"] = "SportsActivityLocation", ["name"] = Text("name"), ["address"] = Text("address"),
            ["telephone"] = Text("phone"), ["url"] = Text("site"), ["openingHours"] = Text("hours"),
            ["sameAs"] = new JsonArray(place["telegram"]?.DeepClone()),
            ["geo"] = new JsonObject { ["@type"] = "GeoCoordinates", ["latitude"] = place["lat"]?.DeepClone(), ["longitude"] = place["lon"]?.DeepClone() },
        };
        var html = $"""
            <!DOCTYPE html><html lang="{language}"><head>
            <link rel="canonical" href="{WebUtility.HtmlEncode(Text("url"))}">
            <meta property="og:title" content="{WebUtility.HtmlEncode(Text("name"))}">
            <script type="application/ld+json">{card.ToJsonString()}</script>
            <script>window.__state = {new JsonObject { ["timeZone"] = Text("timeZone") }.ToJsonString()};</script>
            </head><body><h1>{WebUtility.HtmlEncode(Text("name"))}</h1></body></html>
            """;
        return Results.Content(html, "text/html");
    }
}
