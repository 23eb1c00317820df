/*
 * Tests the public donation figures and related routes. They cover the month, year and all-time
 * totals, the month and year lists, the payment methods chosen by country, page view and click
 * events, and the admin stats over those events. NewPlayerAsync, also used by AdminDonationsTests,
 * adds a player row straight to the database. Rows dated in 2000 are deleted and reseeded, so
 * reruns start from the same data. DonationSettingsTests builds its own host with one bad setting
 * to check that start-up stops.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ALDENO.API.Services;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests.Donations;

[Collection("api")]
public class DonationsTests(ApiFixture api)
{
    /// <summary>
    /// Names get a random six-hex-digit suffix; country fills LiveCountryCode, which the methods
    /// test reads.
    /// </summary>
    internal static async Task<int> NewPlayerAsync(string? country = null)
    {
        await using var db = ApiFixture.Db();
        var player = new PlayerModel { Name = "Donor " + Guid.NewGuid().ToString("N")[..6], LiveCountryCode = country };
        db.Players.Add(player);
        await db.SaveChangesAsync();
        return player.Id;
    }

    private static decimal Donations(JsonNode? totals) => (decimal)totals!["donations"]!;

    [Fact]
    public async Task PublicFiguresFollowTheDonationsAnAdminEnters()
    {
        var admin = api.Client(await NewPlayerAsync(), "Admin");
        var now = DateTime.UtcNow;
        // Collects the current month's donations as shown by six routes, read anonymously, so one
        // added item can be checked in every view at once.
        async Task<decimal[]> Figures()
        {
            var client = api.Client();
            var summary = await client.GetFromJsonAsync<JsonObject>("/donations/summary");
            var months = await client.GetFromJsonAsync<JsonArray>($"/donations/months?year={now.Year}");
            var years = await client.GetFromJsonAsync<JsonArray>("/donations/years");
            return
            [
                Donations(await client.GetFromJsonAsync<JsonObject>("/donations/current")),
                Donations(summary!["month"]), Donations(summary["year"]), Donations(summary["allTime"]),
                Donations(months!.Single(m => (int)m!["month"]! == now.Month)),
                Donations(years!.Single(y => (int)y!["year"]! == now.Year)),
            ];
        }

        var before = await Figures();
        var added = await admin.PostAsJsonAsync($"/admin/donations/{now.Year}/{now.Month}/items", new { amount = 12.34m });
        var id = (int)(await added.Content.ReadFromJsonAsync<JsonObject>())!["item"]!["id"]!;
        // Zip pairs each new figure with the old one; every figure must rise by exactly 12.34.
        Assert.All((await Figures()).Zip(before), f => Assert.Equal(f.Second + 12.34m, f.First));

        await admin.DeleteAsync($"/admin/donations/{now.Year}/{now.Month}/items/{id}");
        // Deleting the item brings every figure back to its earlier value.
        Assert.Equal(before, await Figures());
    }

    [Fact]
    public async Task MonthsRunFromTheOldestRecordWithFixedOrConfiguredExpenses()
    {
        // 2000 is the earliest year the admin pages accept, so these rows are the oldest records.
        await using (var db = ApiFixture.Db())
        {
            // Clearing year 2000 first lets reruns seed the same oldest rows.
            await db.Set<DonationModel>().Where(d => d.ReceivedAt.Year == 2000).ExecuteDeleteAsync();
            await db.Set<DonationFixedMonthModel>().Where(m => m.Year == 2000).ExecuteDeleteAsync();
            db.Add(new DonationModel { Amount = 5m, ReceivedAt = new DateTime(2000, 2, 10), CreatedById = await NewPlayerAsync() });
            db.Add(new DonationFixedMonthModel { Year = 2000, Month = 3, Expenses = 11.11m });
            await db.SaveChangesAsync();
        }
        using (var scope = api.Services.CreateScope())
        {
            // The rows were written around the service, so its ledger is invalidated before the
            // figures are read.
            scope.ServiceProvider.GetRequiredService<IDonationService>().InvalidateLedger();
        }

        var client = api.Client();
        var months = (await client.GetFromJsonAsync<JsonArray>("/donations/months?year=2000"))!
            .Select(m => ((int)m!["month"]!, (decimal)m["donations"]!, (decimal)m["expenses"]!)).ToList();
        // Before the first fixed month nothing is spent, the fixed month has its figure, later months the configured 60.
        Assert.Equal([(2, 5m, 0m), (3, 0m, 11.11m), (4, 0m, 60m)], months.Take(3));
        // Months run from February 2000, the donation's month, to December: 11 entries.
        Assert.Equal(11, months.Count);
        var year = (await client.GetFromJsonAsync<JsonArray>("/donations/years"))!.Single(y => (int)y!["year"]! == 2000)!;
        // Year expenses: February 0, March's fixed 11.11, then April to December at 60 each, 9 ×
        // 60 = 540, for 551.11 in all.
        Assert.Equal((5m, 11.11m + 9 * 60m), ((decimal)year["donations"]!, (decimal)year["expenses"]!));
        var first = (await client.GetFromJsonAsync<JsonObject>("/donations/summary"))!["firstMonth"]!;
        Assert.Equal((2000, 2), ((int)first["year"]!, (int)first["month"]!));
    }

    /// <summary>
    /// Sent through TestServer.SendAsync because an HttpClient cannot set the remote IP address
    /// that the country lookup reads. The Test authorization header signs the request in as the
    /// player.
    /// </summary>
    private async Task<JsonObject> MethodsAsync(string ip, int? playerId = null)
    {
        var server = (TestServer)api.Services.GetRequiredService<IServer>();
        var context = await server.SendAsync(c =>
        {
            c.Request.Method = "GET";
            c.Request.Path = "/donations/methods";
            c.Connection.RemoteIpAddress = IPAddress.Parse(ip);
            if (playerId != null)
            {
                c.Request.Headers.Authorization = $"Test {playerId}";
            }
        });
        return (await JsonNode.ParseAsync(context.Response.Body))!.AsObject();
    }

    /// <summary>
    /// Formats "country: id,id". A missing country interpolates as empty, giving ": paypal".
    /// </summary>
    private static string Shown(JsonObject methods) =>
        $"{methods["country"]}: {string.Join(",", methods["methods"]!.AsArray().Select(m => (string)m!["id"]!))}";

    [Fact]
    public async Task MethodsFollowTheProfileCountryElseTheAddress()
    {
        // 192.0.2.0/24 is DE in stubs/ip-ranges.csv; the signed-in player lives in RU.
        var russian = await NewPlayerAsync("RU");
        Assert.Equal("DE: paypal", Shown(await MethodsAsync("192.0.2.40")));
        // The profile country wins over the address; a player with no country falls back to the
        // address.
        Assert.Equal("RU: sbp,card", Shown(await MethodsAsync("192.0.2.40", russian)));
        Assert.Equal("DE: paypal", Shown(await MethodsAsync("192.0.2.40", await NewPlayerAsync())));
        // An address outside every range has no country: only the methods open everywhere.
        Assert.Equal(": paypal", Shown(await MethodsAsync("10.1.2.3")));
        // IPv6 addresses are looked up too; only the country part of the result is checked.
        Assert.StartsWith("FR:", Shown(await MethodsAsync("2001:db8::17")));
    }

    [Fact]
    public async Task PageEventsAreRecordedAndAnUndefinedTypeRefused()
    {
        var admin = api.Client(await NewPlayerAsync(), "Admin");
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Reads today's stats row, or counts it as zero when today has no events yet.
        async Task<(int, int)> Today()
        {
            var rows = await admin.GetFromJsonAsync<JsonArray>($"/admin/donations/stats?from={today}&to={today}");
            return rows!.Count == 0 ? (0, 0) : ((int)rows[0]!["views"]!, (int)rows[0]!["clicks"]!);
        }

        var (views, clicks) = await Today();
        // The event type is sent as its name; the numeric type below is refused.
        foreach (var type in new object[] { "View", "View", "Click" })
        {
            Assert.Equal(HttpStatusCode.NoContent, (await api.Client().PostAsJsonAsync("/donations/events", new { type })).StatusCode);
        }
        Assert.Equal((views + 2, clicks + 1), await Today());

        var refused = await api.Client().PostAsJsonAsync("/donations/events", new { type = 7 });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("DonationPageEventInvalid", (string)(await refused.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"]!);
    }

    [Fact]
    public async Task StatsIncludeTheLastDayAndSumMonthsOnTheirFirstDay()
    {
        await using (var db = ApiFixture.Db())
        {
            await db.Set<DonationPageEventModel>().Where(e => e.CreatedAt.Year == 2000).ExecuteDeleteAsync();
            // Events at 08:00 on the 3rd, and at 23:59 and 00:00 on the 17th, so both ends of the
            // last day are covered.
            db.AddRange(
                new DonationPageEventModel { Type = DonationPageEvent.View, CreatedAt = new DateTime(2000, 1, 3, 8, 0, 0) },
                new DonationPageEventModel { Type = DonationPageEvent.Click, CreatedAt = new DateTime(2000, 1, 17, 23, 59, 0) },
                new DonationPageEventModel { Type = DonationPageEvent.View, CreatedAt = new DateTime(2000, 1, 17, 0, 0, 0) });
            await db.SaveChangesAsync();
        }
        var admin = api.Client(1, "Admin");
        string Rows(JsonArray? rows) => string.Join(" ", rows!.Select(r => $"{r!["date"]}:{r["views"]}/{r["clicks"]}"));

        // A to date covers that whole day, so both 17th events are in its row.
        Assert.Equal("2000-01-03:1/0 2000-01-17:1/1", Rows(await admin.GetFromJsonAsync<JsonArray>("/admin/donations/stats?from=2000-01-01&to=2000-01-17")));
        // Month buckets are keyed by the month's first day and add up its events: 2 views, 1
        // click.
        Assert.Equal("2000-01-01:2/1", Rows(await admin.GetFromJsonAsync<JsonArray>("/admin/donations/stats?from=2000-01-01&to=2000-02-28&bucket=Month")));
        // A from date after the to date is 400; without the Admin role the route is 403.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/admin/donations/stats?from=2000-01-18&to=2000-01-17")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(1).GetAsync("/admin/donations/stats?from=2000-01-01&to=2000-01-17")).StatusCode);
    }
}

/// <summary>
/// Not in the api collection: each case builds its own host.
/// </summary>
public class DonationSettingsTests
{
    [Theory]
    [InlineData("Donations:MonthlyExpenses", "12.345")]
    [InlineData("Donations:Methods:0:Countries:0", "XX")]
    public void ABadDonationSettingStopsTheStart(string key, string value)
    {
        // The ApiFixture constructor starts the host, so a setting that fails option validation
        // throws there.
        Assert.Throws<OptionsValidationException>(() => new ApiFixture(new() { [key] = value }));
    }
}
