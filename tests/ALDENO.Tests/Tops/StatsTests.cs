/*
 * Checks the admin statistics: a recalculated snapshot of registrations per month and of player
 * counts per country over a range, and which roles may read or recalculate it. The main test reads
 * counts before and after seeding players and compares the differences. It depends on no other
 * test adding players in between, which is why the class runs in the serial collection that the
 * end of the file defines with parallel runs disabled.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ALDENO.Tests.Tops;

/// <summary>Counts over all players: run alone, while no other test adds players.</summary>
[Collection("serial")]
public class StatsTests(ApiFixture api)
{
    private async Task<JsonObject> Get(string path) =>
        (await api.Client(1, "SupportAdmin").GetFromJsonAsync<JsonObject>(path))!;

    /// <summary>
    /// Finds the one entry of the named list whose key field equals value and returns its last
    /// property as the count. A missing entry gives 0 through SingleOrDefault, and a duplicate
    /// entry throws.
    /// </summary>
    private static int CountOf(JsonObject stats, string listKey, string key, string value) =>
        stats[listKey]!.AsArray().Where(e => (string?)e![key] == value).Select(e => (int)e!.AsObject().Last().Value!).SingleOrDefault();

    [Fact]
    public async Task RecalculationCountsNewRegistrationsAndTheCountriesOfPlayersInTheRange()
    {
        // Recalculating first makes the baseline match the players that exist now. The baseline
        // read passes range=junk and the later read passes no range, so both must cover the
        // current month for the +3 to hold.
        Assert.Equal(HttpStatusCode.OK, (await api.Client(1, "Admin").PostAsync("/admin/stats/recalculate", null)).StatusCode);
        var month = DateTime.UtcNow.ToString("yyyy-MM");
        var registrations = CountOf(await Get("/admin/stats/registrations?range=junk"), "months", "month", month);
        var (lastMonth, all) = (await Get("/admin/stats/countries?range=Month"), await Get("/admin/stats/countries?range=All"));

        // Three new players register this month, hence registrations + 3. Two of them are in ZZ,
        // but only recent played within the last month, so the Month count grows by 1 and the All
        // count by 2.
        var opponent = await TopSeed.Hand(1000);
        var recent = await TopSeed.Hand(1000, country: "ZZ");
        var earlier = await TopSeed.Hand(1000, country: "ZZ");
        await TopSeed.Game(recent, opponent, 3, 1, 5, DateTime.UtcNow);
        await TopSeed.Game(earlier, opponent, 3, 1, 5, DateTime.UtcNow.AddMonths(-3));
        var response = await api.Client(1, "Admin").PostAsync("/admin/stats/recalculate", null);
        var at = await response.Content.ReadFromJsonAsync<DateTime>();

        var year = await Get("/admin/stats/registrations");
        Assert.Equal(("Year", registrations + 3), ((string)year["range"]!, CountOf(year, "months", "month", month)));
        // The recalculate response body is the snapshot time, and the registrations read must echo
        // it within one second.
        Assert.Equal(at, (DateTime)year["calculatedAt"]!, TimeSpan.FromSeconds(1));
        Assert.Equal(CountOf(lastMonth, "countries", "countryCode", "ZZ") + 1, CountOf(await Get("/admin/stats/countries?range=Month"), "countries", "countryCode", "ZZ"));
        Assert.Equal(CountOf(all, "countries", "countryCode", "ZZ") + 2, CountOf(await Get("/admin/stats/countries?range=All"), "countries", "countryCode", "ZZ"));
    }

    [Fact]
    public async Task StatisticsAreForBothAdminRolesAndRecalculationForAdminsOnly()
    {
        // A plain player may not read, an Admin may read, and a SupportAdmin may read but gets 403
        // when recalculating.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(1).GetAsync("/admin/stats/countries")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(1).GetAsync("/admin/stats/registrations")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Client(1, "Admin").GetAsync("/admin/stats/registrations")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(1, "SupportAdmin").PostAsync("/admin/stats/recalculate", null)).StatusCode);
    }
}

[CollectionDefinition("serial", DisableParallelization = true)]
public class SerialCollection : ICollectionFixture<ApiFixture>
{
}
