/*
 * Integration tests for claiming management of a venue. A player files an owner or representative
 * claim; moderators, who are clients given a SupportAdmin or Admin role, review owner claims in a
 * queue, add notes and approve or reject them. The owner decides representative requests. Notices
 * to players' chats and to the admin chat are read back through SentToAsync and matched on their
 * text. The venue card then shows the new owner and the caller's rights. ClaimIdAsync reads a
 * claim id from the database where no call in the test returns one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using static ALDENO.Tests.Venues.VenueFixture;

namespace ALDENO.Tests.Venues;

/// <summary>
/// Classes in the "venues" collection share one fixture and run one after another.
/// </summary>
[Collection("venues")]
public class VenueClaimTests(VenueFixture fixture)
{
    private ApiFixture Api => fixture.Api;

    /// <summary>
    /// Reads errorCode only from failed responses, so a success compares as (status, null).
    /// </summary>
    private static async Task<(HttpStatusCode Status, string? Code)> Outcome(HttpResponseMessage response) =>
        (response.StatusCode, response.IsSuccessStatusCode ? null : (string?)(await response.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"]);

    private static async Task<int> ClaimIdAsync(int venueId, int userId)
    {
        await using var db = ApiFixture.Db();
        // Max picks the newest claim by this user on this venue. With no matching claim, Max
        // throws and the test fails at this point.
        return db.Set<ALDENO.DataProviders.Models.VenueClaimModel>().Where(c => c.VenueId == venueId && c.UserId == userId).Max(c => c.Id);
    }

    [Fact]
    public async Task AModeratorApprovesAnOwnerClaimAndTheClaimantThenManagesTheVenue()
    {
        // The second value is the player's chat id, used to read the notices sent to them.
        var (claimantId, claimantChat) = await NewPlayerAsync();
        var name = Unique("Claimed Hall");
        // The venue is created by another player, so the claimant is not its creator, which
        // isCreator false confirms below.
        var venueId = await CreateAsync(Api.Client((await NewPlayerAsync()).Id), name, 24.1, 56.9);
        var claimant = Api.Client(claimantId);
        var claimed = await claimant.PostAsJsonAsync($"/venues/{venueId}/claim", new { role = "Owner", contact = "@me" });
        // The claim answers with the venue card, whose myClaimStatus is now Pending.
        Assert.Equal("Pending", (string)(await claimed.Content.ReadFromJsonAsync<JsonObject>())!["myClaimStatus"]!);
        // The admin notice carries the venue's name, the role asked for and the contact.
        Assert.Contains(await SentToAsync(AdminChat), n => n.Contains(name) && n.Contains("as Owner") && n.Contains("@me"));
        // The same claim again is taken as made; another one waits for the pending one.
        Assert.Equal((HttpStatusCode.OK, null), await Outcome(await claimant.PostAsJsonAsync($"/venues/{venueId}/claim", new { role = "Owner", contact = "@me" })));
        // A claim for a different role while one is pending gets VenueClaimAlreadyPending.
        Assert.Equal((HttpStatusCode.Conflict, "VenueClaimAlreadyPending"),
            await Outcome(await claimant.PostAsJsonAsync($"/venues/{venueId}/claim", new { role = "Representative" })));

        // A plain player cannot see the claims queue.
        Assert.Equal(HttpStatusCode.Forbidden, (await claimant.GetAsync("/venue-claims")).StatusCode);
        // The second argument gives the client a role, which makes this player a moderator.
        var moderator = Api.Client((await NewPlayerAsync("Moderator")).Id, "SupportAdmin");
        // The ExistingVenue filter lists claims on venues, grouped by venue id.
        var queue = await moderator.GetFromJsonAsync<JsonObject>("/venue-claims?originFilter=ExistingVenue");
        var group = queue!["groups"]!.AsArray().Single(g => (int)g!["venueId"]! == venueId)!;
        var claimId = (int)group["claims"]![0]!["id"]!;
        Assert.Equal((claimantId, false), ((int)group["claims"]![0]!["userId"]!, (bool)group["claims"]![0]!["isCreator"]!));
        // The same venue must not appear under the NewVenue filter.
        Assert.DoesNotContain((await moderator.GetFromJsonAsync<JsonObject>("/venue-claims?originFilter=NewVenue"))!["groups"]!.AsArray(),
            g => (int)g!["venueId"]! == venueId);

        var note = await moderator.PostAsJsonAsync($"/venue-claims/{claimId}/notes", new { text = "Phoned the club" });
        Assert.Equal("Phoned the club", (string)(await note.Content.ReadFromJsonAsync<JsonObject>())!["text"]!);
        // A note on an unknown claim gives VenueClaimNotFound.
        Assert.Equal((HttpStatusCode.NotFound, "VenueClaimNotFound"), await Outcome(await moderator.PostAsJsonAsync("/venue-claims/999999999/notes", new { text = "x" })));

        // The internalNote is stored as a note, so the count goes from 1 to 2 and it becomes the
        // last note.
        var approved = await moderator.PostAsJsonAsync($"/venue-claims/{claimId}/resolve", new { approve = true, userMessage = "Welcome <3", internalNote = "ok" });
        var item = (await approved.Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal((2, "ok"), ((int)item["notesCount"]!, (string)item["lastNote"]!["text"]!));
        Assert.Equal(["Phoned the club", "ok"], (await moderator.GetFromJsonAsync<JsonArray>($"/venue-claims/{claimId}/notes"))!.Select(n => (string)n!["text"]!));
        // The claimant's notice ends with the userMessage after a blank line, HTML-escaped, so
        // "<3" arrives as "&lt;3".
        Assert.Contains(await SentToAsync(claimantChat), m => m.Contains("approved") && m.EndsWith("\n\nWelcome &lt;3"));
        // A claim can be resolved only once.
        Assert.Equal((HttpStatusCode.Conflict, "VenueClaimAlreadyResolved"),
            await Outcome(await moderator.PostAsJsonAsync($"/venue-claims/{claimId}/resolve", new { approve = true })));

        var card = await claimant.GetFromJsonAsync<JsonObject>($"/venues/{venueId}");
        // After approval, the card shows the claimant as owner, with management rights and an
        // Approved claim.
        Assert.Equal((claimantId, true, "Approved"), ((int)card!["ownerUserId"]!, (bool)card["canManage"]!, (string)card["myClaimStatus"]!));
        // The new owner may now edit the venue.
        Assert.Equal(HttpStatusCode.OK, (await claimant.PatchAsJsonAsync($"/venues/{venueId}", new { phone = "2" })).StatusCode);
    }

    [Fact]
    public async Task RejectionsNeedAFittingReasonAndANewOwnerReplacesTheOldOnesTeam()
    {
        var (ownerId, ownerChat) = await NewPlayerAsync();
        var (repId, repChat) = await NewPlayerAsync();
        var (rivalId, _) = await NewPlayerAsync();
        var owner = Api.Client(ownerId);
        // claimOwner files an owner claim for the creator at the time the venue is created.
        var venueId = await CreateAsync(owner, Unique("Contested"), 24.1, 56.9, new { claimOwner = true });
        var moderator = Api.Client((await NewPlayerAsync()).Id, "Admin");
        // Approving that claim makes the creator the owner.
        await moderator.PostAsJsonAsync($"/venue-claims/{await ClaimIdAsync(venueId, ownerId)}/resolve", new { approve = true });
        await owner.PostAsJsonAsync($"/venues/{venueId}/representatives", new { playerId = repId });

        await Api.Client(rivalId).PostAsJsonAsync($"/venues/{venueId}/claim", new { role = "Owner" });
        var rivalClaim = $"/venue-claims/{await ClaimIdAsync(venueId, rivalId)}/resolve";
        // Even the current owner cannot resolve an owner claim; that is for moderators.
        Assert.Equal(HttpStatusCode.Forbidden, (await Api.Client(ownerId).PostAsJsonAsync(rivalClaim, new { approve = true })).StatusCode);
        // A rejection without a reasonCode gets VenueClaimReasonRequired.
        Assert.Equal((HttpStatusCode.BadRequest, "VenueClaimReasonRequired"), await Outcome(await moderator.PostAsJsonAsync(rivalClaim, new { approve = false })));
        // An unknown reason, and "other" without a message to the claimant, are refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await moderator.PostAsJsonAsync(rivalClaim, new { approve = false, reasonCode = "bored" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await moderator.PostAsJsonAsync(rivalClaim, new { approve = false, reasonCode = "other" })).StatusCode);

        // Approving the rival's claim hands the venue over to the rival.
        var transferred = await moderator.PostAsJsonAsync(rivalClaim, new { approve = true });
        Assert.Equal(HttpStatusCode.OK, transferred.StatusCode);
        // The former owner is told that the venue has a new owner.
        Assert.Contains(await SentToAsync(ownerChat), m => m.Contains("has a new owner"));
        // The former owner's representative is told they have been removed.
        Assert.Contains(await SentToAsync(repChat), m => m.Contains("no longer a representative"));
        var card = await Api.Client().GetFromJsonAsync<JsonObject>($"/venues/{venueId}");
        // The new owner starts with no representatives.
        Assert.Equal((rivalId, 0), ((int)card!["ownerUserId"]!, card["representatives"]!.AsArray().Count));
    }

    [Fact]
    public async Task TheOwnerManagesRepresentativesAndDecidesTheirRequests()
    {
        var (ownerId, ownerChat) = await NewPlayerAsync();
        var (repId, repChat) = await NewPlayerAsync();
        var (askerId, askerChat) = await NewPlayerAsync();
        var owner = Api.Client(ownerId);
        var rep = Api.Client(repId);
        var name = Unique("Rep Hall");
        // The owner role comes from an approved claim, not from creating the venue.
        var venueId = await CreateAsync(owner, name, 24.1, 56.9, new { claimOwner = true });
        await Api.Client((await NewPlayerAsync()).Id, "Admin").PostAsJsonAsync($"/venue-claims/{await ClaimIdAsync(venueId, ownerId)}/resolve", new { approve = true });
        var reps = $"/venues/{venueId}/representatives";

        var added = await owner.PostAsJsonAsync(reps, new { playerId = repId, permissions = new[] { "TopUpWallet" } });
        // The permissions given when adding a representative come back in the answer.
        Assert.Equal(["TopUpWallet"], (await added.Content.ReadFromJsonAsync<JsonObject>())!["permissions"]!.AsArray().Select(p => (string)p!));
        Assert.Contains(await SentToAsync(repChat), m => m.Contains("You are now a representative"));
        // Adding the same player again gets VenueRepresentativeAlreadyExists.
        Assert.Equal((HttpStatusCode.Conflict, "VenueRepresentativeAlreadyExists"), await Outcome(await owner.PostAsJsonAsync(reps, new { playerId = repId })));
        // The owner cannot also be a representative.
        Assert.Equal((HttpStatusCode.Conflict, "VenueAlreadyOwned"), await Outcome(await owner.PostAsJsonAsync(reps, new { playerId = ownerId })));
        Assert.Equal((HttpStatusCode.NotFound, "PlayerNotFound"), await Outcome(await owner.PostAsJsonAsync(reps, new { playerId = 999999999 })));
        // A representative cannot add other representatives.
        Assert.Equal(HttpStatusCode.Forbidden, (await rep.PostAsJsonAsync(reps, new { playerId = askerId })).StatusCode);

        // A PUT with an empty list takes away TopUpWallet.
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PutAsJsonAsync($"{reps}/{repId}", new { permissions = Array.Empty<string>() })).StatusCode);
        var listed = (await rep.GetFromJsonAsync<JsonArray>(reps))!.Single()!;
        Assert.Equal((repId, 0), ((int)listed["playerId"]!, listed["permissions"]!.AsArray().Count));
        // The managed-venues list reflects the removed permission.
        Assert.False((bool)(await rep.GetFromJsonAsync<JsonArray>("/venues/managed"))!.Single(m => (int)m!["id"]! == venueId)!["canTopUpWallet"]!);

        // A representative request is the owner's to decide, not the moderators'.
        await Api.Client(askerId).PostAsJsonAsync($"/venues/{venueId}/claim", new { role = "Representative", contact = "@asker" });
        // The owner, not the admin chat, gets the request together with the asker's contact.
        Assert.Contains(await SentToAsync(ownerChat), m => m.Contains("asks to become a representative") && m.Contains("@asker"));
        var claims = $"/venues/{venueId}/representative-claims";
        // Only the owner may see representative requests.
        Assert.Equal(HttpStatusCode.Forbidden, (await rep.GetAsync(claims)).StatusCode);
        var claimId = (int)(await owner.GetFromJsonAsync<JsonArray>(claims))!.Single()!["id"]!;
        var moderator = Api.Client((await NewPlayerAsync()).Id, "SupportAdmin");
        // Moderators are refused with VenueRepresentativeRequestNotOwner.
        Assert.Equal((HttpStatusCode.Conflict, "VenueRepresentativeRequestNotOwner"),
            await Outcome(await moderator.PostAsJsonAsync($"/venue-claims/{claimId}/resolve", new { approve = true })));
        // The owner decides the request through the venue's own route.
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsJsonAsync($"{claims}/{claimId}/resolve", new { approve = true, userMessage = "Hi" })).StatusCode);
        // The asker's notice ends with the owner's message.
        Assert.Contains(await SentToAsync(askerChat), m => m.Contains("approved") && m.EndsWith("Hi"));
        // Requests that have been decided leave the list.
        Assert.Empty((await owner.GetFromJsonAsync<JsonArray>(claims))!);
        // The asker is now a representative next to the first one.
        Assert.Equal([repId, askerId], (await owner.GetFromJsonAsync<JsonArray>(reps))!.Select(r => (int)r!["playerId"]!));

        // A representative may step down; removing one who is not there is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await rep.DeleteAsync($"{reps}/{askerId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await rep.DeleteAsync($"{reps}/{repId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await owner.DeleteAsync($"{reps}/{askerId}")).StatusCode);
        Assert.Contains(await SentToAsync(askerChat), m => m.Contains("no longer a representative"));
        // Removing someone who is no longer a representative gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.DeleteAsync($"{reps}/{askerId}")).StatusCode);
    }
}
