/*
 * Tests the admin donation routes for one year and month: reading the month, adding items, and
 * deleting them, with role, amount and month checks. Running and Previous are routes for the
 * current UTC month and the one before it, set once when the class is first used. The tests share
 * one database, so totals are read before a change and compared as differences. Players come from
 * DonationsTests.NewPlayerAsync, and roles go in through the fixture's Test header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ALDENO.DataProviders.Models;

namespace ALDENO.Tests.Donations;

[Collection("api")]
public class AdminDonationsTests(ApiFixture api)
{
    private static readonly DateTime Now = DateTime.UtcNow;
    private static readonly string Running = $"/admin/donations/{Now.Year}/{Now.Month}";
    /// <summary>
    /// AddMonths carries the year over: in January, Previous is December of the year before.
    /// </summary>
    private static readonly string Previous = $"/admin/donations/{Now.AddMonths(-1).Year}/{Now.AddMonths(-1).Month}";

    /// <summary>
    /// Reads the errorCode field from a JSON error body.
    /// </summary>
    private static async Task<string?> ErrorCodeAsync(HttpResponseMessage response) =>
        (string?)(await response.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"];

    [Fact]
    public async Task AdminEntersViewsAndDeletesADonationOfTheRunningMonth()
    {
        var adminId = await DonationsTests.NewPlayerAsync();
        var admin = api.Client(adminId, "Admin");
        // Starting from the current total keeps the checks right whatever other tests have added.
        var total = (decimal)(await admin.GetFromJsonAsync<JsonObject>(Running))!["total"]!;

        var added = (await (await admin.PostAsJsonAsync($"{Running}/items", new { amount = 7.5m })).Content.ReadFromJsonAsync<JsonObject>())!;
        var id = (int)added["item"]!["id"]!;
        Assert.Equal((total + 7.5m, adminId), ((decimal)added["total"]!, (int)added["item"]!["createdBy"]!["id"]!));

        var month = (await admin.GetFromJsonAsync<JsonObject>(Running))!;
        // 60 is the configured monthly expense, which the month reports whatever the donations
        // are.
        Assert.Equal((total + 7.5m, 60m), ((decimal)month["total"]!, (decimal)month["expenses"]!));
        Assert.Contains(month["items"]!.AsArray(), i => (int)i!["id"]! == id && (decimal)i["amount"]! == 7.5m);

        var deleted = await admin.DeleteAsync($"{Running}/items/{id}");
        Assert.Equal(total, (decimal)(await deleted.Content.ReadFromJsonAsync<JsonObject>())!["total"]!);
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonObject>(Running))!["items"]!.AsArray(), i => (int)i!["id"]! == id);
    }

    [Fact]
    public async Task NonAdminsAreRefused()
    {
        var player = api.Client(await DonationsTests.NewPlayerAsync(), "SupportAdmin");
        Assert.Equal(HttpStatusCode.Forbidden, (await player.GetAsync(Running)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await player.PostAsJsonAsync($"{Running}/items", new { amount = 1m })).StatusCode);
    }

    [Fact]
    public async Task AmountsAndMonthsAreChecked()
    {
        var admin = api.Client(await DonationsTests.NewPlayerAsync(), "Admin");
        // Zero, negative, three-decimal and 100000 amounts are refused, while 99999.99 is
        // accepted. So amounts must be positive, have at most two decimals and stay below 100000.
        foreach (var amount in new[] { 0m, -5m, 1.005m, 100000m })
        {
            var refused = await admin.PostAsJsonAsync($"{Running}/items", new { amount });
            Assert.Equal((HttpStatusCode.BadRequest, "VALIDATION_ERROR"), (refused.StatusCode, await ErrorCodeAsync(refused)));
        }
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Running}/items", new { amount = 99999.99m })).StatusCode);

        var past = await admin.PostAsJsonAsync($"{Previous}/items", new { amount = 3m });
        Assert.Equal((HttpStatusCode.Conflict, "DONATION_MONTH_NOT_CURRENT"), (past.StatusCode, await ErrorCodeAsync(past)));
        // A past month is refused with 409 whatever the item id.
        var pastDelete = await admin.DeleteAsync($"{Previous}/items/1");
        Assert.Equal((HttpStatusCode.Conflict, "DONATION_MONTH_NOT_CURRENT"), (pastDelete.StatusCode, await ErrorCodeAsync(pastDelete)));

        var next = Now.AddMonths(1);
        // Future months and month 13 are 400, while a past month can still be read.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/admin/donations/{next.Year}/{next.Month}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync($"/admin/donations/{Now.Year}/13")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(Previous)).StatusCode);
    }

    [Fact]
    public async Task OnlyADonationOfTheRunningMonthIsDeletedAndOnlyOnce()
    {
        var adminId = await DonationsTests.NewPlayerAsync();
        var admin = api.Client(adminId, "Admin");
        // Written straight into last month, because the API only adds to the running month.
        var old = new DonationModel { Amount = 4m, ReceivedAt = Now.AddMonths(-1), CreatedById = adminId };
        await using (var db = ApiFixture.Db())
        {
            db.Add(old);
            await db.SaveChangesAsync();
        }
        // The item lookup is limited to the month in the route, so last month's id is not found
        // under the running month and stays in place.
        var notHere = await admin.DeleteAsync($"{Running}/items/{old.Id}");
        Assert.Equal((HttpStatusCode.NotFound, "DONATION_NOT_FOUND"), (notHere.StatusCode, await ErrorCodeAsync(notHere)));
        Assert.Contains((await admin.GetFromJsonAsync<JsonObject>(Previous))!["items"]!.AsArray(), i => (int)i!["id"]! == old.Id);

        var added = await (await admin.PostAsJsonAsync($"{Running}/items", new { amount = 2m })).Content.ReadFromJsonAsync<JsonObject>();
        var id = (int)added!["item"]!["id"]!;
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"{Running}/items/{id}")).StatusCode);
        // A second delete of the same item answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"{Running}/items/{id}")).StatusCode);
    }
}
