/*
 * Drives the moderation API with clients carrying the Admin or SupportAdmin role. Reports built
 * with SafetyTests.Report fill the queue, decisions are posted, and their effects are checked in
 * the target's geo chat feed, the bans list, the decisions journal and the reports queue. The
 * first test runs a full cycle: ban, a second conflicting ban, revert and a repeated revert. The
 * others cover lifting a ban, the validation rules for a decision body, and per-moderator settings
 * with the role check. Targets and messages come from MessageSeed, each at its own Spot so feeds
 * hold only this test's messages.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ALDENO.Tests.Messages;
using ALDENO.Types;

namespace ALDENO.Tests.Moderation;

[Collection("api")]
public class ModerationTests(ApiFixture api)
{
    /// <summary>
    /// The role passed to the client grants access; the last test shows the same player without it
    /// gets 403.
    /// </summary>
    private HttpClient Moderator(int id) => api.Client(id, "Admin");

    /// <summary>
    /// True when any item of the reports queue is about the given player id.
    /// </summary>
    private static async Task<bool> Queued(HttpClient m, int id) =>
        (await m.GetFromJsonAsync<JsonArray>("/Moderation/reports"))!.Any(i => (int)i!["player"]!["id"]! == id);

    /// <summary>
    /// Builds a seven-day ChatBan for spam; purge "Message" with a message id deletes that message,
    /// while "NoMessage" with a null id deletes none.
    /// </summary>
    private static object Ban(int target, int? messageId, string purge = "Message", string source = "Reports") =>
        new { targetPlayerId = target, action = "ChatBan", reason = "Spam", term = "7d", messageId, purge, source };

    private static async Task<JsonObject> Json(HttpResponseMessage r) => (await r.Content.ReadFromJsonAsync<JsonObject>())!;

    [Fact]
    public async Task BanShowsInTheFeedAndRevertUndoesItAll()
    {
        var spot = MessageSeed.Spot();
        var mod = await MessageSeed.Player(role: Role.Admin);
        var m = Moderator(mod.Id);
        var target = await MessageSeed.Player(spot);
        var message = await MessageSeed.GeoMessage(target.Id, spot, "bad words");
        // A report from a third player puts the target into the queue before any decision.
        await api.Client((await MessageSeed.Player()).Id).PostAsJsonAsync("/Reports", SafetyTests.Report(target.Id, "GeoChat", message.Id));
        Assert.True(await Queued(m, target.Id));

        var decision = await Json(await m.PostAsJsonAsync("/Moderation/decisions", Ban(target.Id, message.Id)));
        var id = (int)decision["id"]!;
        // One open report was covered and one message deleted.
        Assert.Equal((1, 1, "Message"), ((int)decision["reportsCount"]!, (int)decision["deletedMessages"]!, (string)decision["purge"]!));
        var feed = (await api.Client(target.Id).GetFromJsonAsync<JsonObject>("/Chat/geo"))!;
        // The ban applies to scope "Both"; the feed is empty because the only message at this spot
        // was purged, and posting to geo chat is refused with 403.
        Assert.Equal(("Both", "Spam"), ((string)feed["chatBan"]!["scope"]!, (string)feed["chatBan"]!["reason"]!));
        Assert.Empty(feed["messages"]!.AsArray());
        var geoPoint = new { longitude = spot.Lon, latitude = spot.Lat };
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(target.Id).PostAsJsonAsync("/Chat/geo", new { content = "hi", geoPoint })).StatusCode);
        // Deciding on the reports takes the target out of the queue.
        Assert.False(await Queued(m, target.Id));
        Assert.Contains((await m.GetFromJsonAsync<JsonArray>("/Moderation/bans"))!, b => (int)b!["decisionId"]! == id);

        // A second ban finds the first in force.
        var again = await m.PostAsJsonAsync("/Moderation/decisions", Ban(target.Id, null, "NoMessage", "Manual"));
        // The 409 body names the moderator of the ban already in force.
        Assert.Equal((HttpStatusCode.Conflict, mod.Id), (again.StatusCode, (int)(await Json(again))["decidedBy"]!["id"]!));

        // Revert lifts the ban, brings the deleted message back and returns the target to the
        // queue; reverting again gives 409 and an unknown id 404.
        Assert.Equal(HttpStatusCode.NoContent, (await m.PostAsync($"/Moderation/decisions/{id}/revert", null)).StatusCode);
        feed = (await api.Client(target.Id).GetFromJsonAsync<JsonObject>("/Chat/geo"))!;
        Assert.Null(feed["chatBan"]);
        Assert.Equal(message.Id, (int)feed["messages"]![0]!["id"]!);
        Assert.True(await Queued(m, target.Id));
        Assert.Equal(HttpStatusCode.Conflict, (await m.PostAsync($"/Moderation/decisions/{id}/revert", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await m.PostAsync("/Moderation/decisions/2147483000/revert", null)).StatusCode);

        // before=id+1 with take=1 pages the journal to exactly this decision, for example id 40
        // gives before=41 and returns decision 40, now with revertedAt set.
        var journal = (await m.GetFromJsonAsync<JsonArray>($"/Moderation/decisions?before={id + 1}&take=1"))!;
        Assert.Equal(id, (int)Assert.Single(journal)!["id"]!);
        Assert.NotNull(journal[0]!["revertedAt"]);
    }

    [Fact]
    public async Task LiftTakesTheScopeAndCannotBeReverted()
    {
        var mod = await MessageSeed.Player(role: Role.Admin);
        var m = Moderator(mod.Id);
        var target = await MessageSeed.Player();
        Assert.Equal(HttpStatusCode.OK, (await m.PostAsJsonAsync("/Moderation/decisions", Ban(target.Id, null, "NoMessage", "Manual"))).StatusCode);

        // Lifting only the GeoChat scope of a "Both" ban gives 404, lifting with no scope
        // succeeds, and a second lift finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await m.DeleteAsync($"/Moderation/bans/{target.Id}?scope=GeoChat")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await m.DeleteAsync($"/Moderation/bans/{target.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await m.DeleteAsync($"/Moderation/bans/{target.Id}")).StatusCode);

        // First takes the first decision for this target among 100, and the test expects it to be
        // the LiftBan rather than the earlier ban, so the journal lists newest first.
        var lift = (await m.GetFromJsonAsync<JsonArray>("/Moderation/decisions?take=100"))!
            .First(d => (int)d!["target"]!["id"]! == target.Id)!;
        Assert.Equal("LiftBan", (string)lift["action"]!);
        // A lift cannot be reverted, giving 409.
        Assert.Equal(HttpStatusCode.Conflict, (await m.PostAsync($"/Moderation/decisions/{(int)lift["id"]!}/revert", null)).StatusCode);
    }

    [Fact]
    public async Task DecisionRules()
    {
        var mod = await MessageSeed.Player(role: Role.Admin);
        var m = Moderator(mod.Id);
        var target = await MessageSeed.Player();
        var someoneElses = await MessageSeed.GeoMessage(mod.Id, MessageSeed.Spot());
        async Task<HttpStatusCode> Decide(object body) => (await m.PostAsJsonAsync("/Moderation/decisions", body)).StatusCode;

        Assert.Equal(HttpStatusCode.NotFound, await Decide(new { targetPlayerId = 2147483000, action = "Warning" }));
        // A ChatBan without reason and term, a Warning with reason Other and no comment, a Warning
        // with a term, a NoViolation with a purge and a Warning with a purge are all refused with
        // 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Decide(new { targetPlayerId = target.Id, action = "ChatBan", purge = "NoMessage" }));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Decide(new { targetPlayerId = target.Id, action = "Warning", reason = "Other" }));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Decide(new { targetPlayerId = target.Id, action = "Warning", term = "3d" }));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Decide(new { targetPlayerId = target.Id, action = "NoViolation", purge = "AllGeoMessages" }));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Decide(new { targetPlayerId = target.Id, action = "Warning", purge = "Message" }));
        // A message written by another player than the target gives 404.
        Assert.Equal(HttpStatusCode.NotFound, await Decide(new { targetPlayerId = target.Id, action = "Warning", messageId = someoneElses.Id }));

        // From the queue: once a moderator has ruled on the reports, the next one learns of it.
        await api.Client((await MessageSeed.Player()).Id).PostAsJsonAsync("/Reports", SafetyTests.Report(target.Id, "Profile", null));
        // With a Profile report open, the Warning succeeds; the NoViolation after it gets 409 with
        // the existing decision's action in the body.
        Assert.Equal(HttpStatusCode.OK, await Decide(new { targetPlayerId = target.Id, action = "Warning", reason = "Spam" }));
        var late = await m.PostAsJsonAsync("/Moderation/decisions", new { targetPlayerId = target.Id, action = "NoViolation" });
        Assert.Equal((HttpStatusCode.Conflict, "Warning"), (late.StatusCode, (string)(await Json(late))["existing"]!["action"]!));
    }

    [Fact]
    public async Task SettingsAreTheModeratorsOwnAndPlainPlayersAreRefused()
    {
        var mod = await MessageSeed.Player(role: Role.SupportAdmin);
        var client = api.Client(mod.Id, "SupportAdmin");
        Assert.False((bool)(await client.GetFromJsonAsync<JsonObject>("/Moderation/settings"))!["telegramNotify"]!);
        var set = await Json(await client.PutAsJsonAsync("/Moderation/settings", new { telegramNotify = true }));
        // telegramNotify starts false and is switched on; autoHideReporters comes back as 3 in the
        // same response.
        Assert.Equal((true, 3), ((bool)set["telegramNotify"]!, (int)set["autoHideReporters"]!));
        // Without the role header the same player gets 403 on both settings and reports.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(mod.Id).GetAsync("/Moderation/settings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Client(mod.Id).GetAsync("/Moderation/reports")).StatusCode);
    }
}
