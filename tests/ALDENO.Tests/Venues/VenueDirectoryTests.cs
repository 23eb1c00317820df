/*
 * Integration tests for the public venue directory. They cover name search ordered by distance
 * from the caller's device point or, without one, from a location looked up from the client's IP
 * address. They also cover the venue card, duplicate checks, a venue's tournament list, and
 * registration with its admin notice and edit rights. FromAddressAsync sends requests through the
 * test server with a chosen remote address. Owners and tournaments are written straight to the
 * database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Models;
using ALDENO.Types;
using static ALDENO.Tests.Venues.VenueFixture;

namespace ALDENO.Tests.Venues;

[Collection("venues")]
public class VenueDirectoryTests(VenueFixture fixture)
{
    private ApiFixture Api => fixture.Api;

    /// <summary>
    /// The item ids in the order the page lists them.
    /// </summary>
    private static List<int> Ids(JsonNode? page) => page!["items"]!.AsArray().Select(i => (int)i!["id"]!).ToList();

    private async Task<JsonObject> FromAddressAsync(string pathAndQuery, string ip)
    {
        // TestServer.SendAsync builds the HttpContext directly, so the connection's
        // RemoteIpAddress can be set to any address.
        var server = (TestServer)Api.Services.GetRequiredService<IServer>();
        var context = await server.SendAsync(c =>
        {
            c.Request.Method = "GET";
            // pathAndQuery must contain '?'. For example, "/venues?query=ab" splits into the path
            // "/venues" and the query string "?query=ab", which keeps its leading '?' as
            // QueryString requires.
            c.Request.Path = pathAndQuery[..pathAndQuery.IndexOf('?')];
            c.Request.QueryString = new(pathAndQuery[pathAndQuery.IndexOf('?')..]);
            c.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        });
        // The body is parsed without checking the status code.
        return (await JsonNode.ParseAsync(context.Response.Body))!.AsObject();
    }

    [Fact]
    public async Task VenuesAreListedNearestFirstFromTheDeviceOrTheAddressPageByPage()
    {
        var owner = Api.Client((await NewPlayerAsync()).Id);
        // Eight hex characters in every name make the query match only these three venues.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // The arguments are owner, name, longitude and latitude, in the same order as the query
        // string's longitude and latitude.
        var riga = await CreateAsync(owner, $"Riga {tag}", 24.10, 56.95);
        var tallinn = await CreateAsync(owner, $"Tallinn {tag}", 24.75, 59.44);
        var moscow = await CreateAsync(owner, $"Moscow {tag}", 37.62, 55.75);
        var anonymous = Api.Client();

        // The device point 24.2, 57 lies near Riga, and a page holds two items.
        var first = await anonymous.GetFromJsonAsync<JsonObject>($"/venues?query={tag}&longitude=24.2&latitude=57&pageSize=2");
        Assert.Equal([riga, tallinn], Ids(first));
        // totalCount covers all three venues across pages, and the origin says the distance came
        // from the device.
        Assert.Equal((3, "Device"), ((int)first!["pageInfo"]!["totalCount"]!, (string)first["origin"]!["kind"]!));
        // About 8 km, shown rounded down to the 500 m precision.
        Assert.Equal(8000, (int)first["items"]![0]!["distanceMeters"]!);
        // The second page holds the farthest venue.
        Assert.Equal([moscow], Ids(await anonymous.GetFromJsonAsync<JsonObject>($"/venues?query={tag}&longitude=24.2&latitude=57&pageSize=2&currentPage=2")));

        // 198.51.100.0/24 is Moscow in stubs/ip-ranges.csv: the order follows it, the distances are left out.
        var fromAddress = await FromAddressAsync($"/venues?query={tag}", "198.51.100.20");
        // Only the order changes with the address's location.
        Assert.Equal([moscow, riga, tallinn], Ids(fromAddress));
        Assert.Equal(("Ip", "RU"), ((string)fromAddress["origin"]!["kind"]!, (string)fromAddress["origin"]!["countryCode"]!));
        Assert.All(fromAddress["items"]!.AsArray(), i => Assert.Null(i!["distanceMeters"]));
        // An address with no matching range gives no origin at all.
        Assert.Null((await FromAddressAsync($"/venues?query={tag}", "10.9.9.9"))["origin"]);
    }

    [Fact]
    public async Task CardDuplicatesAndManagedVenuesShowTheCallersRights()
    {
        var (ownerId, _) = await NewPlayerAsync();
        var name = Unique("Spin Club");
        // The place is given alongside the point.
        var id = await CreateAsync(Api.Client(ownerId), name, 24.1052, 56.9496, new { place = "Brivibas 1" });
        // The same name plus a suffix at longitude 20.0 puts this venue far west of the first.
        var far = await CreateAsync(Api.Client(ownerId), name + " West", 20.0, 56.9496);
        await using (var db = ApiFixture.Db())
        {
            (await db.FindAsync<VenueModel>(id))!.OwnerUserId = ownerId;
            await db.SaveChangesAsync();
        }

        var card = await Api.Client().GetFromJsonAsync<JsonObject>($"/venues/{id}?longitude=24.1052&latitude=56.96");
        // The point is 0.0104° of latitude north, about 1.16 km, which is shown as 1000 after
        // rounding down to 500 m. An anonymous caller cannot manage the venue.
        Assert.Equal((name, 1000, false), ((string)card!["name"]!, (int)card["distanceMeters"]!, (bool)card["canManage"]!));
        var own = await Api.Client(ownerId).GetFromJsonAsync<JsonObject>($"/venues/{id}");
        // The owner both manages the venue and may top up wallets.
        Assert.Equal((true, true), ((bool)own!["canManage"]!, (bool)own["canTopUpWallet"]!));
        Assert.Equal(HttpStatusCode.NotFound, (await Api.Client().GetAsync("/venues/999999999")).StatusCode);

        // Like-named venues near the point; the one 250 km away is not a probable duplicate, but counts by name alone.
        var near = await Api.Client().GetFromJsonAsync<JsonArray>($"/venues/duplicates?name={Uri.EscapeDataString(name)}&longitude=24.106&latitude=56.95");
        Assert.Equal([id], near!.Select(v => (int)v!["id"]!));
        var byName = await Api.Client().GetFromJsonAsync<JsonArray>($"/venues/duplicates?name={Uri.EscapeDataString(name)}");
        // Order() sorts the ids, so only the set of results is compared.
        Assert.Equal([id, far], byName!.Select(v => (int)v!["id"]!).Order());
        // A name of only a space finds nothing.
        Assert.Empty((await Api.Client().GetFromJsonAsync<JsonArray>("/venues/duplicates?name=%20"))!);

        var managed = await Api.Client(ownerId).GetFromJsonAsync<JsonArray>("/venues/managed");
        // The managed list marks the caller as owner with the top-up right.
        Assert.Equal([(id, true, true)], managed!.Select(m => ((int)m!["id"]!, (bool)m["isOwner"]!, (bool)m["canTopUpWallet"]!)));
    }

    [Fact]
    public async Task AVenuesTournamentsHideOthersDraftsAndLaddersUnlessAsked()
    {
        var (organizerId, _) = await NewPlayerAsync();
        var venueId = await CreateAsync(Api.Client(organizerId), Unique("Cup Hall"), 24.1, 56.9);
        await using (var db = ApiFixture.Db())
        {
            // There are three tournaments at the venue: a Ready cup with a start date, a Draft and
            // an InProgress ladder.
            db.AddRange(
                new TournamentModel { Name = "Open cup", Status = TournamentStatus.Ready, OrganizerId = organizerId, VenueId = venueId, StartDate = DateTime.UtcNow },
                new TournamentModel { Name = "Draft", Status = TournamentStatus.Draft, OrganizerId = organizerId, VenueId = venueId },
                new TournamentModel { Name = "Ladder", Status = TournamentStatus.InProgress, TournamentType = TournamentType.Ladder, OrganizerId = organizerId, VenueId = venueId });
            await db.SaveChangesAsync();
        }
        // Joins the names in the order the API returns them.
        async Task<string> Names(HttpClient client, string query = "") => string.Join(",",
            (await client.GetFromJsonAsync<JsonObject>($"/venues/{venueId}/tournaments{query}"))!["items"]!.AsArray().Select(t => (string)t!["name"]!));

        // By default, anonymous callers see neither drafts nor ladders.
        Assert.Equal("Open cup", await Names(Api.Client()));
        // The organizer sees their own draft once ladders are asked for.
        Assert.Equal("Ladder,Open cup,Draft", await Names(Api.Client(organizerId), "?includeLadders=true"));
        // Another player sees the ladder but not someone else's draft.
        Assert.Equal("Ladder,Open cup", await Names(Api.Client((await NewPlayerAsync()).Id), "?includeLadders=true"));
        // The status filter narrows the list to the InProgress ladder.
        Assert.Equal("Ladder", await Names(Api.Client(), "?includeLadders=true&status=InProgress"));
    }

    [Fact]
    public async Task RegisteringTellsTheAdministratorAndOnlyManagersMayEdit()
    {
        var (ownerId, _) = await NewPlayerAsync();
        var owner = Api.Client(ownerId);
        // The angle brackets check that the admin notice HTML-encodes the name.
        var name = Unique("Table <Club>");
        // claimOwner with a contact files an owner claim, and source records where the venue came
        // from.
        var response = await owner.PostAsJsonAsync("/venues", new
        {
            name, longitude = 24.1, latitude = 56.9, tablesCount = 5, reservedRemainder = 1, claimOwner = true, claimContact = "+371 200",
            source = new { provider = "Google", placeId = "g-1" },
        });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var created = (await response.Content.ReadFromJsonAsync<JsonObject>())!;
        var id = (int)created["id"]!;
        // Creating the venue with claimOwner answers with the creator's claim already Pending.
        Assert.Equal("Pending", (string)created["myClaimStatus"]!);
        var plainName = Unique("Plain Hall");
        await CreateAsync(owner, plainName, 24.1, 56.9);
        var notices = await SentToAsync(AdminChat);
        Assert.Contains(notices, n => n.Contains(System.Net.WebUtility.HtmlEncode(name)) && n.Contains("as Owner") && n.Contains("+371 200"));
        // A venue created without a claim gets a plain "New venue" notice with its name in bold.
        Assert.Contains(notices, n => n.Contains($"New venue <b>{plainName}</b>"));

        // A venue needs a point or a place; reserved tables must be fewer than the tables.
        var bad = await owner.PostAsJsonAsync("/venues", new { name = "Nowhere", tablesCount = 2 });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        // A venue with neither a point nor a place gets VenueInvalidAddress.
        Assert.Equal("VenueInvalidAddress", (string)(await bad.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"]!);
        // A place alone is enough for a venue.
        Assert.Equal(HttpStatusCode.Created, (await owner.PostAsJsonAsync("/venues", new { name = Unique("Placed"), place = "Riga", tablesCount = 2 })).StatusCode);
        var remainder = await owner.PostAsJsonAsync("/venues", new { name = "Full", longitude = 1, latitude = 1, tablesCount = 2, reservedRemainder = 2 });
        // Reserving 2 of 2 tables is refused with VenueInvalidReservedRemainder.
        Assert.Equal("VenueInvalidReservedRemainder", (string)(await remainder.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"]!);

        // The creator is no manager until the claim is approved; a moderator may edit.
        var stranger = await owner.PatchAsJsonAsync($"/venues/{id}", new { phone = "1" });
        // The creator of the venue is refused an edit while their claim is still pending.
        Assert.Equal(HttpStatusCode.Forbidden, stranger.StatusCode);
        var moderator = Api.Client((await NewPlayerAsync()).Id, "SupportAdmin");
        var edited = await moderator.PatchAsJsonAsync($"/venues/{id}", new { phone = " +371 300 ", tablesCount = 8, longitude = 25.0 });
        var venue = (await edited.Content.ReadFromJsonAsync<JsonObject>())!;
        // The phone is trimmed and tablesCount is taken, but the longitude stays 24.1 and the name
        // is unchanged after this edit.
        Assert.Equal(("+371 300", 8, 24.1, name), ((string)venue["phone"]!, (int)venue["tablesCount"]!, (double)venue["longitude"]!, (string)venue["name"]!));
    }
}
