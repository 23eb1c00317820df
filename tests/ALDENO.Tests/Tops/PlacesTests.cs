/*
 * Checks how pasted map links become one place, in two ways. One way posts to the HTTP endpoint
 * with a client whose Accept-Language header sets the page language. The other calls the resolved
 * IPlaceSuggestionService directly with links of each map service. Results are compared as tuples,
 * and the stub server's log of sent requests shows which language the place page was opened in.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Places;
using ALDENO.Types;

namespace ALDENO.Tests.Tops;

[Collection("api")]
public class PlacesTests(ApiFixture api)
{
    /// <summary>
    /// Each call resolves the service from a new DI scope, so scoped dependencies are not shared
    /// between calls. The html argument carries markup of a card the client already loaded, as the
    /// Google case below passes it.
    /// </summary>
    private async Task<PlaceParseResult> Parse(string url, string? html = null, string language = "en")
    {
        using var scope = api.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IPlaceSuggestionService>().ParseAsync(new PlaceParseInput(url, html, language));
    }

    [Fact]
    public async Task ShortLinkOpensThePlacePageInTheRequestLanguage()
    {
        var client = api.Client(1);
        // The quality weights rank ru (0.9) above en (0.5), so the stub's log at the end of the
        // test must show the page opened in ru.
        client.DefaultRequestHeaders.Add("Accept-Language", "ru;q=0.9, en;q=0.5");
        // The link sits inside other text, with stray coordinates after it. The expected latitude
        // and longitude (44.9521, 34.1024) differ from those numbers (44.95, 34.10), so they must
        // come from the loaded card.
        var place = (await (await client.PostAsJsonAsync("/places/parse", new { url = "Google Maps: https://maps.app.goo.gl/TtClubCrimea 44.95, 34.10" }))
            .Content.ReadFromJsonAsync<JsonObject>())!;

        Assert.Equal(("Google", "0x40eadddd1b2e7c3b:0x9f0b3ac8a1f2c3d4", true),
            ((string)place["source"]!["provider"]!, (string)place["source"]!["placeId"]!, (bool)place["cardLoaded"]!));
        Assert.Equal(("Клуб настольного тенниса", "ул. Кирова, 12, Симферополь", 44.9521, 34.1024),
            ((string)place["name"]!, (string)place["place"]!, (double)place["latitude"]!, (double)place["longitude"]!));
        Assert.Equal(("+7 978 000-00-00", "https://t.me/pingpongclub", "Europe/Simferopol"),
            ((string)place["phone"]!, (string)place["telegram"]!, (string)place["timeZone"]!));
        // A separate HttpClient reads the stub server's request log for the places host. Last
        // takes the newest entry with this short link, since the log may hold more than one.
        var opened = (await new HttpClient().GetFromJsonAsync<JsonArray>($"{ApiFixture.StubUrl}/sent?host=places"))!
            .Last(c => (string)c!["token"]! == "maps.app.goo.gl/TtClubCrimea")!;
        Assert.Equal("ru", (string)opened["body"]!["accept_language"]!);
    }

    [Fact]
    public async Task LinksOfEachServiceGiveOnePlaceOrTheReasonWhyNot()
    {
        var yandex = (await Parse("https://yandex.ru/maps/-/CDabc123")).Suggestion!;
        Assert.Equal((MapProvider.Yandex, "1234567890", "Tennis Hall", "5 Lenina Ave, Moscow"), (yandex.Provider, yandex.PlaceId, yandex.Name, yandex.Place));

        // A card the client loaded: the Open Graph title holds the name and the address.
        var google = (await Parse("https://www.google.com/maps/place/Club+X/@55.7,37.6,17z/data=!4m6!3m5!1s0x46b5:0x12ab!8m2!3d55.71!4d37.61",
            """<meta property="og:title" content="Club X · Tverskaya 1, Moscow"><a href="tel:+74951234567">""")).Suggestion!;
        // The latitude 55.71 comes from the !3d segment of the data parameter, not from the @55.7
        // map centre, and the phone comes from the tel: link in the markup.
        Assert.Equal(("0x46b5:0x12ab", true, "Tverskaya 1, Moscow", "+74951234567", 55.71), (google.PlaceId, google.CardLoaded, google.Place, google.Phone, google.Latitude));

        // The path gives longitude before latitude (37.62,55.75), so the expected Latitude is the
        // second number.
        var twoGis = (await Parse("https://2gis.ru/moscow/firm/70000001012345678/37.62,55.75")).Suggestion!;
        Assert.Equal((MapProvider.TwoGis, "70000001012345678", false, 55.75, 37.62), (twoGis.Provider, twoGis.PlaceId, twoGis.CardLoaded, twoGis.Latitude, twoGis.Longitude));
        // Here the ll value itself is the place id, and the name and address are the decoded q and
        // address query values.
        var apple = (await Parse("https://maps.apple.com/?ll=55.75,37.61&q=Table%20Club&address=Tverskaya%201")).Suggestion!;
        Assert.Equal(("55.75,37.61", "Table Club", "Tverskaya 1", true), (apple.PlaceId, apple.Name, apple.Place, apple.CardLoaded));
        var waze = (await Parse("Waze: https://waze.com/ul/hucfv0n8pj")).Suggestion!;
        // The coordinates are rounded to two and three decimals before comparing, so small
        // differences in the derived point don't fail the test.
        Assert.Equal((55.76, 37.617), (Math.Round(waze.Latitude!.Value, 2), Math.Round(waze.Longitude!.Value, 3)));

        // A route link, a bare map view with only centre and zoom, and a directions link each give
        // NotOnePlace. An unknown short link gives CouldNotOpen, and a host of no known map
        // service gives NotRecognized.
        Assert.Equal(PlaceParseError.NotOnePlace, (await Parse("https://go.2gis.com/route42")).Error); // opens a route
        Assert.Equal(PlaceParseError.NotOnePlace, (await Parse("https://yandex.ru/maps/?ll=37.6,55.7&z=12")).Error);
        Assert.Equal(PlaceParseError.NotOnePlace, (await Parse("https://www.google.com/maps/dir/A/B")).Error);
        Assert.Equal(PlaceParseError.CouldNotOpen, (await Parse("https://maps.app.goo.gl/Unknown")).Error);
        Assert.Equal(PlaceParseError.NotRecognized, (await Parse("https://example.com/maps/place/1")).Error);
    }
}
