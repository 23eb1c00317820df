/*
 * Integration tests that drive the venue booking API over HTTP, using clients that act as
 * particular players, and check status codes, error codes, wallet figures and list contents.
 * BookableAsync sets up a priced venue and can fund one player's wallet at it. BookAsync and
 * BookedAsync post bookings for whole hours of Day, and WalletAsync with Money reads the wallet
 * back. Outcome reduces any response to its status and error code, so each assertion can compare
 * both at once. Some states the API cannot reach are written straight to the database through
 * ApiFixture.Db: a venue's owner, a booking already under way and a chat membership.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using static ALDENO.Tests.Venues.VenueFixture;

namespace ALDENO.Tests.Venues;

/// <summary>
/// Classes in the same xUnit collection share one VenueFixture and do not run in parallel with each
/// other.
/// </summary>
[Collection("venues")]
public class BookingTests(VenueFixture fixture)
{
    private ApiFixture Api => fixture.Api;

    /// <summary>A day after tomorrow, so every hour of it can be booked.</summary>
    private static readonly DateTime Day = DateTime.UtcNow.Date.AddDays(2);

    /// <summary>
    /// For a success the body is not read and the code is null. For a failure the JSON body's
    /// errorCode is taken, so a tuple such as (Conflict, "VenueInsufficientFunds") can be compared
    /// in one step.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string? Code)> Outcome(HttpResponseMessage response) =>
        (response.StatusCode, response.IsSuccessStatusCode ? null : (string?)(await response.Content.ReadFromJsonAsync<JsonObject>())!["errorCode"]);

    /// <summary>A venue at 10 an hour with 3 tables, one kept back, owned by a new player; money on the booker's wallet.</summary>
    private async Task<(int VenueId, HttpClient Owner, int OwnerId)> BookableAsync(object? extra = null, int? booker = null, decimal money = 0)
    {
        // A fresh owner per call keeps each test's venues, bookings and representatives apart from
        // the others'.
        var ownerId = (await NewPlayerAsync("Owner")).Id;
        var owner = Api.Client(ownerId);
        // Serializing the caller's anonymous object and parsing it back gives a mutable
        // JsonObject. The fixed fields below can then be written over it, and a null extra starts
        // from an empty object.
        var body = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(extra ?? new { }))!.AsObject();
        // These three fields always replace the caller's values. With 3 tables and 1 reserved, 2
        // tables are bookable per hour, and at 10 per table-hour a 2-table, 2-hour booking costs 2
        // × 2 × 10 = 40.
        body["tablesCount"] = 3;
        body["reservedRemainder"] = 1;
        body["pricePerHour"] = 10;
        // ??= keeps a caller's autoConfirmBookings = false, which the confirm and decline test
        // needs; otherwise new bookings come back Confirmed.
        body["autoConfirmBookings"] ??= true;
        var venueId = await CreateAsync(owner, Unique("Bookable"), 24.1, 56.9, body);
        await using var db = ApiFixture.Db();
        // Ownership is written straight to the database instead of going through a claim. Without
        // an owner the venue takes no bookings, as VenueBookingDisabled shows, and no one could
        // top up wallets.
        await db.Set<VenueModel>().Where(v => v.Id == venueId).ExecuteUpdateAsync(s => s.SetProperty(v => v.OwnerUserId, ownerId));
        // The wallet is funded only when a booker is given and money is positive. The default of 0
        // leaves the wallet empty, which the insufficient-funds check relies on.
        if (booker is int playerId && money > 0)
        {
            // The owner tops up without a requestId, so every call of this helper adds its full
            // amount.
            Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsJsonAsync($"/venues/{venueId}/wallet/topup", new { playerId, amount = money })).StatusCode);
        }
        return (venueId, owner, ownerId);
    }

    /// <summary>
    /// Hours are offsets from Day, which is midnight UTC; for example fromHour 10 and toHour 12
    /// books 10:00 to 12:00 UTC. quantity is the number of tables.
    /// </summary>
    private static Task<HttpResponseMessage> BookAsync(HttpClient client, int venueId, int fromHour, int toHour, int quantity = 1) =>
        client.PostAsJsonAsync($"/venues/{venueId}/bookings", new { from = Day.AddHours(fromHour), to = Day.AddHours(toHour), quantity });

    /// <summary>
    /// Any failure status throws here, so only setups that are meant to succeed use this helper.
    /// </summary>
    private static async Task<JsonObject> BookedAsync(HttpClient client, int venueId, int fromHour, int toHour, int quantity = 1)
    {
        var response = await BookAsync(client, venueId, fromHour, toHour, quantity);
        response.EnsureSuccessStatusCode();
        // The booking post answers with a JSON array, and Single requires exactly one booking in
        // it.
        return (await response.Content.ReadFromJsonAsync<JsonArray>())!.Single()!.AsObject();
    }

    private static async Task<JsonObject> WalletAsync(HttpClient client, int venueId) =>
        (await client.GetFromJsonAsync<JsonObject>($"/venues/{venueId}/wallet"))!;

    /// <summary>
    /// In every case checked below, total equals held plus available; for example 50 = 40 + 10
    /// after a 40 booking on a 50 balance.
    /// </summary>
    private static (decimal Total, decimal Held, decimal Available) Money(JsonObject wallet) =>
        ((decimal)wallet["total"]!, (decimal)wallet["held"]!, (decimal)wallet["available"]!);

    /// <summary>The venue's next free hour as the directory shows it.</summary>
    private async Task<JsonObject?> NextSlotAsync(int venueId)
    {
        var name = (string)(await Api.Client().GetFromJsonAsync<JsonObject>($"/venues/{venueId}"))!["name"]!;
        return (await Api.Client().GetFromJsonAsync<JsonObject>($"/venues?query={Uri.EscapeDataString(name)}"))!["items"]![0]!["nextSlot"]?.AsObject();
    }

    [Fact]
    public async Task AvailabilityCountsBookingsAndBlocksInTheVenuesDayAndTheDirectoryShowsTheNextFreeHour()
    {
        var (bookerId, _) = await NewPlayerAsync();
        // The time zone moves the venue's local day off UTC, which the slot list below shows. The
        // 100 on the wallet covers the 40 booking.
        var (venueId, owner, _) = await BookableAsync(new { timeZone = "Asia/Tbilisi" }, bookerId, 100);
        // Two tables for 10:00 to 12:00 take both bookable tables for the hours starting at 10 and
        // 11.
        await BookedAsync(Api.Client(bookerId), venueId, 10, 12, 2);

        // Each slot becomes a UTC hour and its free count. ToUniversalTime normalises whatever
        // kind the JSON date parses to.
        var slots = (await Api.Client().GetFromJsonAsync<JsonObject>($"/venues/{venueId}/availability?date={Day:yyyy-MM-dd}"))!["slots"]!.AsArray()
            .Select(s => (Hour: ((DateTime)s!["hourUtc"]!).ToUniversalTime(), Free: (int)s["free"]!)).ToList();
        // The venue's day in Tbilisi starts at 20:00 UTC; three tables, one kept back: two free, none while both are booked.
        Assert.Equal((Day.AddHours(-4), 24), (slots[0].Hour, slots.Count));
        // The filter keeps the hours starting at 9, 10, 11 and 12 of Day. Hour 12 is free again,
        // so the booking's end hour is not counted as taken.
        Assert.Equal([2, 0, 0, 2], slots.Where(s => s.Hour >= Day.AddHours(9) && s.Hour < Day.AddHours(13)).Select(s => s.Free));
        // An id assumed to be absent gives 404 even without a date.
        Assert.Equal(HttpStatusCode.NotFound, (await Api.Client().GetAsync("/venues/999999999/availability")).StatusCode);

        // The next free hour starts on the venue's clock after the travel buffer; a closed range pushes it on.
        var earliest = DateTime.UtcNow.AddMinutes(30);
        var next = (await NextSlotAsync(venueId))!;
        var hour = ((DateTime)next["hourUtc"]!).ToUniversalTime();
        // The slot must be on the hour and fall in [now + 30 min − 1 min, now + 30 min + 61 min).
        // For example, at 14:10 the earliest time is 14:40 and the slot is expected at 15:00. The
        // minute of slack on each side allows for clock differences between the test and the
        // server.
        Assert.True(hour >= earliest.AddMinutes(-1) && hour < earliest.AddMinutes(61) && hour.Minute == 0, hour.ToString("O"));
        // Booked hours are two days ahead, so the next hour has both bookable tables free.
        Assert.Equal((2, true), ((int)next["free"]!, (bool)next["withinWindow"]!));
        // The block runs from an hour before the found slot to four hours after it, so the slot
        // and the next three hours are closed.
        await owner.PostAsJsonAsync($"/venues/{venueId}/blocks", new { from = hour.AddHours(-1), to = hour.AddHours(4), reason = "Cleaning" });
        next = (await NextSlotAsync(venueId))!;
        // The slot moves to exactly the block's end, so a block's end hour is bookable.
        // withinWindow turns false at that distance.
        Assert.Equal((hour.AddHours(4), false), (((DateTime)next["hourUtc"]!).ToUniversalTime(), (bool)next["withinWindow"]!));

        // A venue that takes no bookings shows no free hour.
        Assert.Null(await NextSlotAsync(await CreateAsync(owner, Unique("Unowned"), 24.1, 56.9, new { pricePerHour = 10 })));
    }

    [Fact]
    public async Task BookingsArePaidFromTheWalletAndNeedFreeTablesOverTheWholeWindow()
    {
        // The name passed here is checked as a prefix of playerName in the owner's list.
        var (bookerId, _) = await NewPlayerAsync("Booker");
        var booker = Api.Client(bookerId);
        // No booker or money is passed, so the booker's wallet at this venue starts empty.
        var (venueId, owner, _) = await BookableAsync();
        // A one-table, two-hour booking costing 20 is refused on funds while the balance is 0.
        Assert.Equal((HttpStatusCode.Conflict, "VenueInsufficientFunds"), await Outcome(await BookAsync(booker, venueId, 10, 12)));
        await owner.PostAsJsonAsync($"/venues/{venueId}/wallet/topup", new { playerId = bookerId, amount = 50 });

        // 2 tables × 2 hours × 10 = 40 is held from the 50 that was just topped up.
        var booking = await BookedAsync(booker, venueId, 10, 12, 2);
        Assert.Equal(("Confirmed", 40m), ((string)booking["status"]!, (decimal)booking["amount"]!));
        // The total stays 50: a confirmed booking only holds its price, and the charge comes at
        // completion, as the next test shows.
        Assert.Equal((50m, 40m, 10m), Money(await WalletAsync(booker, venueId)));
        // One hour of the window is full; 10 left is enough for one table-hour only.
        Assert.Equal((HttpStatusCode.Conflict, "VenueNotEnoughTables"), await Outcome(await BookAsync(booker, venueId, 11, 13)));
        // Hours 12 and 13 still have tables free, but the 20 they cost exceeds the 10 available,
        // so funds are what fail here.
        Assert.Equal((HttpStatusCode.Conflict, "VenueInsufficientFunds"), await Outcome(await BookAsync(booker, venueId, 12, 14)));
        // A window starting at 12:30 is refused as invalid, so bookings start and end on whole
        // hours.
        Assert.Equal((HttpStatusCode.BadRequest, "VenueInvalidWindow"), await Outcome(await booker.PostAsJsonAsync($"/venues/{venueId}/bookings",
            new { from = Day.AddHours(12).AddMinutes(30), to = Day.AddHours(13).AddMinutes(30) })));

        var id = (int)booking["id"]!;
        // The list holds only the one booking, so the refused attempts left nothing behind.
        Assert.Equal([id], (await booker.GetFromJsonAsync<JsonArray>($"/venues/{venueId}/bookings"))!.Select(b => (int)b!["id"]!));
        // The player's own list spans venues and names each booking's venue.
        Assert.NotNull((string?)(await booker.GetFromJsonAsync<JsonArray>("/bookings/mine"))!.Single(b => (int)b!["id"]! == id)!["venueName"]);
        var all = (await owner.GetFromJsonAsync<JsonArray>($"/venues/{venueId}/venue-bookings"))!.Single()!;
        // Only the first six characters are compared, so playerName only has to begin with Booker.
        Assert.Equal((id, "Booker"), ((int)all["id"]!, ((string)all["playerName"]!)[..6]));
        // The venue-wide list is for managers; the booker gets VenueForbidden.
        Assert.Equal((HttpStatusCode.Forbidden, "VenueForbidden"), await Outcome(await booker.GetAsync($"/venues/{venueId}/venue-bookings")));

        // Without an owner the venue takes no bookings.
        var unowned = await CreateAsync(owner, Unique("Unowned"), 24.1, 56.9, new { pricePerHour = 10 });
        // This venue was created without BookableAsync's ownership update, so it has no owner.
        Assert.Equal((HttpStatusCode.Conflict, "VenueBookingDisabled"), await Outcome(await BookAsync(booker, unowned, 10, 11)));
    }

    [Fact]
    public async Task TheVenueConfirmsDeclinesAndCompletesBookingsAndOnlyACompletedOneIsCharged()
    {
        var (bookerId, _) = await NewPlayerAsync();
        var booker = Api.Client(bookerId);
        // Auto-confirmation is turned off so that new bookings stay Pending until the venue acts.
        var (venueId, owner, _) = await BookableAsync(new { autoConfirmBookings = false }, bookerId, 100);

        var first = await BookedAsync(booker, venueId, 10, 11);
        Assert.Equal("Pending", (string)first["status"]!);
        var url = $"/bookings/{(int)first["id"]!}";
        // A booker cannot confirm their own booking.
        Assert.Equal((HttpStatusCode.Forbidden, "VenueForbidden"), await Outcome(await booker.PostAsync($"{url}/confirm", null)));
        // Completing needs a confirmed booking, so completing a pending one is a bad state.
        Assert.Equal((HttpStatusCode.Conflict, "VenueBadBookingState"), await Outcome(await owner.PostAsync($"{url}/complete", null)));
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync($"{url}/confirm", null)).StatusCode);
        // Completing answers with a list of bookings, and Single takes the one it holds.
        var completed = await owner.PostAsync($"{url}/complete", null);
        Assert.Equal("Completed", (string)(await completed.Content.ReadFromJsonAsync<JsonArray>())!.Single()!["status"]!);
        var wallet = await WalletAsync(booker, venueId);
        // The 10 hold has turned into a charge: the total drops from 100 to 90 and nothing stays
        // held.
        Assert.Equal((90m, 0m, 90m), Money(wallet));
        // The charge is the first entry and is negative. The top-up test also lists entries newest
        // first, with 5 before 25.
        Assert.Equal(("Charge", -10m), ((string)wallet["entries"]![0]!["kind"]!, (decimal)wallet["entries"]![0]!["amount"]!));
        // A completed booking can no longer be cancelled.
        Assert.Equal((HttpStatusCode.Conflict, "VenueBadBookingState"), await Outcome(await booker.DeleteAsync(url)));

        // Declined and cancelled bookings give their hold back; the refreshed list comes back.
        var second = $"/bookings/{(int)(await BookedAsync(booker, venueId, 12, 14))["id"]!}";
        // Even a pending booking holds its price: 2 hours × 10 = 20, leaving 90 − 20 = 70
        // available.
        Assert.Equal((90m, 20m, 70m), Money(await WalletAsync(booker, venueId)));
        // Declining answers with the player's refreshed bookings at this venue.
        var declined = (await (await owner.PostAsync($"{second}/decline", null)).Content.ReadFromJsonAsync<JsonArray>())!;
        Assert.Equal(["Declined", "Completed"], declined.Select(b => (string)b!["status"]!));
        // This booking holds another 10 until it is cancelled.
        var third = $"/bookings/{(int)(await BookedAsync(booker, venueId, 15, 16))["id"]!}";
        // A player who is neither the booker nor a manager cannot cancel.
        Assert.Equal((HttpStatusCode.Forbidden, "VenueForbidden"), await Outcome(await Api.Client((await NewPlayerAsync()).Id).DeleteAsync(third)));
        Assert.Equal(HttpStatusCode.OK, (await booker.DeleteAsync(third)).StatusCode);
        // Both the declined and the cancelled booking have released their holds, so held is back
        // to 0.
        Assert.Equal((90m, 0m, 90m), Money(await WalletAsync(booker, venueId)));
        // An unknown booking id gives VenueBookingNotFound.
        Assert.Equal((HttpStatusCode.NotFound, "VenueBookingNotFound"), await Outcome(await owner.PostAsync("/bookings/999999999/confirm", null)));

        // Once it has started, only the venue can cancel it.
        await using var db = ApiFixture.Db();
        // A booking that started an hour ago and ends in an hour is written straight to the
        // database.
        var started = new VenueBooking { VenueId = venueId, PlayerId = bookerId, From = DateTime.UtcNow.AddHours(-1), To = DateTime.UtcNow.AddHours(1) };
        db.Add(started);
        await db.SaveChangesAsync();
        // The booker's cancel is refused once the start time has passed, while the owner's cancel
        // below still goes through.
        Assert.Equal((HttpStatusCode.Conflict, "VenueBadBookingState"), await Outcome(await booker.DeleteAsync($"/bookings/{started.Id}")));
        Assert.Equal(HttpStatusCode.OK, (await owner.DeleteAsync($"/bookings/{started.Id}")).StatusCode);
    }

    [Fact]
    public async Task OnlyManagersWithTheRightTopUpAndARepeatedRequestCountsOnce()
    {
        var (playerId, _) = await NewPlayerAsync();
        var (venueId, owner, _) = await BookableAsync();
        var (repId, _) = await NewPlayerAsync();
        await owner.PostAsJsonAsync($"/venues/{venueId}/representatives", new { playerId = repId });
        // The same requestId is sent three times, and the balance later proves that the 25 was
        // credited once.
        var topUp = new { playerId, amount = 25, requestId = Guid.NewGuid().ToString("N") };
        var url = $"/venues/{venueId}/wallet/topup";

        // A player cannot top up their own wallet.
        Assert.Equal((HttpStatusCode.Forbidden, "VenueForbidden"), await Outcome(await Api.Client(playerId).PostAsJsonAsync(url, topUp)));
        // A representative without the TopUpWallet permission is refused. The refused attempt does
        // not use up the requestId, since the next post with it is credited.
        Assert.Equal(HttpStatusCode.Forbidden, (await Api.Client(repId).PostAsJsonAsync(url, topUp)).StatusCode);
        await owner.PutAsJsonAsync($"/venues/{venueId}/representatives/{repId}", new { permissions = new[] { "TopUpWallet" } });
        Assert.Equal(HttpStatusCode.NoContent, (await Api.Client(repId).PostAsJsonAsync(url, topUp)).StatusCode);
        // The owner repeats the same requestId and gets 204, but no second credit follows.
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsJsonAsync(url, topUp)).StatusCode);
        // Without a requestId this top-up is a new one.
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsJsonAsync(url, new { playerId, amount = 5 })).StatusCode);

        var wallet = await WalletAsync(Api.Client(playerId), venueId);
        // 25 + 5 = 30, not 55, because the repeated request counted once.
        Assert.Equal((30m, 0m, 30m), Money(wallet));
        // There are two entries, newest first, and the repeated request made none of its own.
        Assert.Equal([5m, 25m], wallet["entries"]!.AsArray().Select(e => (decimal)e!["amount"]!));
        // An unknown player id gives PlayerNotFound.
        Assert.Equal((HttpStatusCode.NotFound, "PlayerNotFound"), await Outcome(await owner.PostAsJsonAsync(url, new { playerId = 999999999, amount = 5 })));
    }

    [Fact]
    public async Task ClosingARangeCancelsItsBookingsAndPostsTheClosureOnTheBoardAndInTheLinkedChat()
    {
        var (bookerId, _) = await NewPlayerAsync();
        var booker = Api.Client(bookerId);
        // ownerId is kept so that the owner can be made a member of the linked chat.
        var (venueId, owner, ownerId) = await BookableAsync(null, bookerId, 100);
        // With the owner already a member, the link below is active at once; the chat-link test
        // covers the pending case.
        var chat = await ChatAsync(ownerId);
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsJsonAsync($"/venues/{venueId}/chat-link", new { chatId = chat.Id, threadId = 7 })).StatusCode);
        // The 10 to 12 booking overlaps the block and holds 20. The 14 to 15 booking lies outside
        // the block and holds 10.
        var inside = (int)(await BookedAsync(booker, venueId, 10, 12))["id"]!;
        await BookedAsync(booker, venueId, 14, 15);

        // The angle brackets in the reason check that the chat post is HTML-escaped while the
        // board keeps the raw text.
        var block = new { from = Day.AddHours(11), to = Day.AddHours(13), reason = "Floor <repair>", publishAnnouncement = true };
        Assert.Equal((HttpStatusCode.Forbidden, "VenueForbidden"), await Outcome(await booker.PostAsJsonAsync($"/venues/{venueId}/blocks", block)));
        // The block answers with the bookings it affected. Only the partly overlapping booking is
        // in the list, now cancelled.
        var affected = (await (await owner.PostAsJsonAsync($"/venues/{venueId}/blocks", block)).Content.ReadFromJsonAsync<JsonArray>())!.Single()!;
        Assert.Equal((inside, "Cancelled"), ((int)affected["id"]!, (string)affected["status"]!));
        // Only the 14 to 15 booking still holds 10; the cancelled booking's 20 was released.
        Assert.Equal((100m, 10m, 90m), Money(await WalletAsync(booker, venueId)));
        // An hour inside the block counts as having no tables free.
        Assert.Equal((HttpStatusCode.Conflict, "VenueNotEnoughTables"), await Outcome(await BookAsync(booker, venueId, 12, 13)));
        var closure = (await Api.Client().GetFromJsonAsync<JsonArray>($"/venues/{venueId}/announcements"))!.Single()!;
        Assert.Equal(("Closure", "Floor <repair>"), ((string)closure["kind"]!, (string)closure["title"]!));
        // The chat post begins with the bolded, escaped title.
        Assert.Contains(await SentToAsync(chat.TelegramChatId), t => t.StartsWith("<b>Floor &lt;repair&gt;</b>"));

        await using var db = ApiFixture.Db();
        // The newest block id for this venue is read from the database.
        var blockId = db.Set<VenueBlockModel>().Where(b => b.VenueId == venueId).Max(b => b.Id);
        Assert.Equal(HttpStatusCode.NoContent, (await owner.DeleteAsync($"/venues/{venueId}/blocks/{blockId}")).StatusCode);
        // Deleting the same block twice gives VenueBlockNotFound.
        Assert.Equal((HttpStatusCode.NotFound, "VenueBlockNotFound"), await Outcome(await owner.DeleteAsync($"/venues/{venueId}/blocks/{blockId}")));
        // Removing the block also removed its closure announcement from the board.
        Assert.Empty((await Api.Client().GetFromJsonAsync<JsonArray>($"/venues/{venueId}/announcements"))!);
        // Once the block is gone, the hour can be booked again.
        Assert.Equal(HttpStatusCode.OK, (await BookAsync(booker, venueId, 12, 13)).StatusCode);
        // The cancelled booking stays listed and is not restored when its block goes away.
        Assert.Equal(["Confirmed", "Confirmed", "Cancelled"],
            (await booker.GetFromJsonAsync<JsonArray>($"/venues/{venueId}/bookings"))!.Select(b => (string)b!["status"]!));
    }

    [Fact]
    public async Task TheBoardShowsPinnedAnnouncementsFirst()
    {
        var (venueId, owner, _) = await BookableAsync();
        var url = $"/venues/{venueId}/announcements";
        // The pinned announcement is created before the other one.
        await owner.PostAsJsonAsync(url, new { kind = "Info", title = "Pinned", isPinned = true });
        // This announcement has no kind and is not pinned. Its from value comes back as startsAt.
        var latest = (await (await owner.PostAsJsonAsync(url, new { title = "Latest", text = "Robot", from = Day, to = Day.AddHours(2) })).Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.Equal(("Robot", Day), ((string)latest["text"]!, ((DateTime)latest["startsAt"]!).ToUniversalTime()));
        // The pinned item leads even though Latest was created after it.
        Assert.Equal(["Pinned", "Latest"], (await Api.Client().GetFromJsonAsync<JsonArray>(url))!.Select(a => (string)a!["title"]!));

        var id = (int)latest["id"]!;
        Assert.Equal(HttpStatusCode.NoContent, (await owner.DeleteAsync($"{url}/{id}")).StatusCode);
        // Deleting the same announcement twice gives VenueAnnouncementNotFound.
        Assert.Equal((HttpStatusCode.NotFound, "VenueAnnouncementNotFound"), await Outcome(await owner.DeleteAsync($"{url}/{id}")));
    }

    [Fact]
    public async Task AChatLinkWaitsUntilTheBotHasSeenTheManagerInTheChatAndOnlyThenGetsTheBoard()
    {
        var (venueId, owner, ownerId) = await BookableAsync();
        // The chat starts with no members, so the owner is not yet seen in it.
        var chat = await ChatAsync(null);
        var url = $"/venues/{venueId}/chat-link";
        // A player who does not manage the venue cannot link a chat.
        Assert.Equal(HttpStatusCode.Forbidden, (await Api.Client((await NewPlayerAsync()).Id).PostAsJsonAsync(url, new { chatId = chat.Id })).StatusCode);
        // An unknown chat id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsJsonAsync(url, new { chatId = 999999999 })).StatusCode);

        async Task<(int? Chat, int? Thread, bool Pending)> LinkAsync()
        {
            var card = (await Api.Client().GetFromJsonAsync<JsonObject>($"/venues/{venueId}"))!;
            return ((int?)card["chatId"], (int?)card["chatThreadId"], (bool)card["chatLinkPending"]!);
        }
        // The link is accepted while the owner is not yet in the chat, and it is shown as pending.
        Assert.Equal(HttpStatusCode.NoContent, (await owner.PostAsJsonAsync(url, new { chatId = chat.Id, threadId = 3 })).StatusCode);
        Assert.Equal((chat.Id, 3, true), await LinkAsync());
        await owner.PostAsJsonAsync($"/venues/{venueId}/announcements", new { title = "Unseen" });
        // While the link is pending, a new announcement is not sent to the chat.
        Assert.Empty(await SentToAsync(chat.TelegramChatId));

        await using (var db = ApiFixture.Db())
        {
            // Making the owner a member of the chat satisfies the link's condition.
            db.Add(new PlayerChatModel { PlayerId = ownerId, ChatId = chat.Id });
            await db.SaveChangesAsync();
        }
        // The link is posted again, now with the membership in place. It becomes active, and with
        // no threadId the thread is cleared.
        await owner.PostAsJsonAsync(url, new { chatId = chat.Id });
        Assert.Equal((chat.Id, null, false), await LinkAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await owner.DeleteAsync(url)).StatusCode);
        // Unlinking clears the chat, the thread and the pending flag.
        Assert.Equal((null, null, false), await LinkAsync());
    }

    /// <summary>A group chat known to the bot, with the player as a member when given.</summary>
    private static async Task<ChatModel> ChatAsync(int? memberId)
    {
        await using var db = ApiFixture.Db();
        // The chat id is negative and random between 2^40 and 2^50, so separate calls are unlikely
        // to collide.
        var chat = new ChatModel { Name = Unique("Club chat"), TelegramChatId = -Random.Shared.NextInt64(1L << 40, 1L << 50), LanguageCode = "en" };
        db.Chats.Add(chat);
        // This first save gives the chat its Id, which the membership row needs as ChatId.
        await db.SaveChangesAsync();
        if (memberId is int playerId)
        {
            db.Add(new PlayerChatModel { PlayerId = playerId, ChatId = chat.Id });
            await db.SaveChangesAsync();
        }
        return chat;
    }
}
