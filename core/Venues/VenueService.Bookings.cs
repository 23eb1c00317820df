/*
 * Handles a venue's table bookings, the per-venue wallets that pay for them, time blocks, and the
 * announcement board with its chat post. Free tables are always counted by UsageAsync and Free,
 * from the open bookings and blocks that overlap each hour. Each change to bookings or wallet
 * money runs inside InVenueLockAsync, which locks the venue's row in a transaction, so one venue's
 * changes happen one after another. Times are stored in UTC, and Zone, ToUtc and IsHourStart map
 * them to the venue's own clock so that slots start on whole local hours. A booking's amount is
 * held while it is pending or confirmed and becomes a wallet charge when it is completed.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types.Enums;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Venues;

// The booking side: availability, bookings paid from the players' wallets at the venue, blocks, the board and its chat.
public partial class VenueService
{
    /// <summary>How far ahead a venue's next free hour is looked for.</summary>
    private const int NextSlotHorizonDays = 7;

    // A list, not an array: EF Core 9 cannot translate the span Contains that C# 14 binds an array to.
    private static readonly List<VenueBookingStatus> OpenStatuses = [VenueBookingStatus.Pending, VenueBookingStatus.Confirmed];

    /// <summary>
    /// The length of one booking slot; slots are stepped, rounded and checked against it.
    /// </summary>
    private static readonly TimeSpan Hour = TimeSpan.FromHours(1);

    /// <summary>
    /// The tracked booking set. Reads that only return data add AsNoTracking, while the changes
    /// made under the lock rely on tracking to save status edits.
    /// </summary>
    private IQueryable<VenueBooking> Bookings => db.Set<VenueBooking>();

    /// <summary>A venue takes bookings when it has an owner, a price per hour and the automatic booking mode.</summary>
    private static bool IsBookable(VenueModel venue) => venue.OwnerUserId != null && venue.PricePerHour != null && venue.BookingMode == BookingMode.Auto;

    /// <summary>
    /// Finds each bookable venue's first hour with a free table, searching from the earliest
    /// arrival up to seven days later. A venue that is not bookable, or is full over the whole
    /// window, gets no entry.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, VenueNextSlotResult>> ComputeNextSlotsAsync(IReadOnlyList<VenueModel> venues, int travelBufferMinutes,
        int soonWindowHours, CancellationToken cancellationToken = default)
    {
        var now = Now;
        // A slot that starts before now plus the travel buffer can't be reached, so the search
        // starts here.
        var earliest = now.AddMinutes(travelBufferMinutes);
        var horizon = earliest.AddDays(NextSlotHorizonDays);
        // Venues that are not bookable are dropped before the usage query, so their bookings are
        // never loaded.
        var bookable = venues.Where(IsBookable).ToList();
        var ids = bookable.Select(v => v.Id).ToList();
        // One pair of queries covers all venues. The lookups give an empty sequence for a venue
        // with no bookings or blocks, so the indexing below needs no key check.
        var (bookings, blocks) = await UsageAsync(ids, earliest, horizon, cancellationToken);

        var slots = new Dictionary<int, VenueNextSlotResult>();
        foreach (var venue in bookable)
        {
            var zone = Zone(venue);
            // The loop below rounds up on these local ticks: an arrival at 10:20 local gives
            // 11:00, while exactly 10:00 stays 10:00. The rounded local time is turned back to UTC
            // before stepping.
            var local = TimeZoneInfo.ConvertTimeFromUtc(earliest, zone);
            // The first whole hour of the venue's clock at or after the earliest arrival.
            for (var hour = ToUtc(new DateTime((local.Ticks + Hour.Ticks - 1) / Hour.Ticks * Hour.Ticks), zone); hour < horizon; hour += Hour)
            {
                // Each one-hour step is counted against only the bookings and blocks that overlap
                // that hour.
                var free = Free(venue, hour, hour + Hour, bookings[venue.Id], blocks[venue.Id]);
                if (free > 0)
                {
                    // Soon is measured from now, not from the arrival. With a 2-hour window and a
                    // 60-minute buffer, a slot at now plus 1.5 hours is still soon.
                    slots[venue.Id] = new VenueNextSlotResult(hour, free, hour < now.AddHours(soonWindowHours));
                    // Only the first free hour of each venue is kept.
                    break;
                }
            }
        }
        return slots;
    }

    /// <summary>
    /// Gives the free tables for each hour of one calendar day on the venue's clock.
    /// </summary>
    public async Task<(VenueServiceError Error, IEnumerable<VenueSlot> Slots)> GetAvailabilityAsync(int venueId, DateOnly date,
        CancellationToken cancellationToken = default)
    {
        var venue = await Venues.AsNoTracking().FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        if (venue is null)
        {
            return (VenueServiceError.NotFound, []);
        }
        var zone = Zone(venue);
        // The day's bounds are the venue's local midnights converted to UTC. On a day when the
        // zone's offset changes they are 23 or 25 hours apart, and the list has that many slots.
        var start = ToUtc(date.ToDateTime(TimeOnly.MinValue), zone);
        var end = ToUtc(date.AddDays(1).ToDateTime(TimeOnly.MinValue), zone);
        var (bookings, blocks) = await UsageAsync([venueId], start, end, cancellationToken);
        var slots = new List<VenueSlot>();
        for (var hour = start; hour < end; hour += Hour)
        {
            // Each slot carries its UTC start and the tables still free then; a blocked hour shows
            // 0.
            slots.Add(new VenueSlot(hour, Free(venue, hour, hour + Hour, bookings[venueId], blocks[venueId])));
        }
        return (VenueServiceError.None, slots);
    }

    /// <summary>
    /// Books quantity tables over a whole-hour window, paid from the player's wallet at this venue.
    /// The checks and the insert run under the venue lock, so two bookings can't both take the last
    /// table or spend the same money.
    /// </summary>
    public async Task<BookingResult> BookAsync(int venueId, int playerId, DateTime from, DateTime to, int quantity,
        CancellationToken cancellationToken = default)
    {
        // Both ends are normalised to UTC before they are compared with Now and with the stored
        // bookings.
        from = AsUtc(from);
        to = AsUtc(to);
        return await InVenueLockAsync(venueId, async venue =>
        {
            if (venue is null)
            {
                return new BookingResult(VenueServiceError.NotFound);
            }
            if (!IsBookable(venue))
            {
                return new(VenueServiceError.BookingDisabled);
            }
            // Bookings take whole hours of the venue's clock, from now on.
            var zone = Zone(venue);
            // Rejects empty or reversed windows, windows that start in the past, and ends that are
            // not on a local whole hour. For example, in a +05:30 zone 10:30 UTC is accepted
            // (16:00 local), but 10:00 UTC is not.
            if (from >= to || from < Now || !IsHourStart(from, zone) || !IsHourStart(to, zone))
            {
                return new(VenueServiceError.InvalidWindow);
            }
            // Only usage that overlaps the requested window is loaded. A booking that covers part
            // of the window still counts in each hour it covers.
            var (bookings, blocks) = await UsageAsync([venueId], from, to, cancellationToken);
            for (var hour = from; hour < to; hour += Hour)
            {
                // Every hour must have quantity tables free. A 3-hour window with one full hour
                // fails as a whole.
                if (Free(venue, hour, hour + Hour, bookings[venueId], blocks[venueId]) < quantity)
                {
                    return new(VenueServiceError.NotEnoughTables);
                }
            }
            // PricePerHour is set because IsBookable passed. For example, 500 per hour from 14:00
            // to 16:00 for 3 tables gives 500 × 2 × 3 = 3000.
            var amount = venue.PricePerHour!.Value * (decimal)(to - from).TotalHours * quantity;
            // Available already subtracts the holds of the player's open bookings, so money held
            // by earlier bookings can't pay again. The balance is read inside the same lock.
            if ((await GetBalanceAsync(venueId, playerId, cancellationToken)).Available < amount)
            {
                return new(VenueServiceError.InsufficientFunds);
            }

            // The amount is held from here on, since both Pending and Confirmed count in
            // GetBalanceAsync. AutoConfirmBookings chooses which of the two the booking starts in.
            var booking = new VenueBooking
            {
                VenueId = venueId, PlayerId = playerId, From = from, To = to, Quantity = quantity, Amount = amount, CreatedAt = Now,
                Status = venue.AutoConfirmBookings ? VenueBookingStatus.Confirmed : VenueBookingStatus.Pending,
            };
            db.Add(booking);
            await db.SaveChangesAsync(cancellationToken);
            // Returns the created booking alone.
            return new(Bookings: [booking]);
        }, cancellationToken);
    }

    /// <summary>
    /// Newest start first, with the higher Id first between bookings that start together.
    /// </summary>
    public async Task<IEnumerable<VenueBooking>> GetPlayerBookingsAsync(int venueId, int playerId, CancellationToken cancellationToken = default) =>
        await Bookings.AsNoTracking().Where(b => b.VenueId == venueId && b.PlayerId == playerId)
            .OrderByDescending(b => b.From).ThenByDescending(b => b.Id).ToListAsync(cancellationToken);

    /// <summary>
    /// Lists a venue's bookings, with their bookers and images, for its managers only. The
    /// representatives are included because CanManage reads them.
    /// </summary>
    public async Task<(VenueServiceError Error, IEnumerable<VenueBooking>? Bookings)> GetVenueBookingsAsync(int venueId, int callerId, bool isAdmin,
        CancellationToken cancellationToken = default)
    {
        var venue = await Venues.AsNoTracking().Include(v => v.Representatives).FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        if (venue is null)
        {
            return (VenueServiceError.NotFound, null);
        }
        if (!CanManage(venue, callerId, isAdmin))
        {
            return (VenueServiceError.Forbidden, null);
        }
        return (VenueServiceError.None, await Bookings.AsNoTracking().Include(b => b.Player).ThenInclude(p => p!.Images)
            .Where(b => b.VenueId == venueId).OrderByDescending(b => b.From).ThenByDescending(b => b.Id).ToListAsync(cancellationToken));
    }

    /// <summary>
    /// Covers every venue, with each booking's venue loaded alongside it.
    /// </summary>
    public async Task<IEnumerable<VenueBooking>> GetPlayerBookingsAllVenuesAsync(int playerId, CancellationToken cancellationToken = default) =>
        await Bookings.AsNoTracking().Include(b => b.Venue).Where(b => b.PlayerId == playerId)
            .OrderByDescending(b => b.From).ThenByDescending(b => b.Id).ToListAsync(cancellationToken);

    /// <summary>The booker may cancel before the start; the venue's managers at any time while it is open.</summary>
    public Task<BookingResult> CancelBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        ChangeBookingAsync(bookingId, callerId, isAdmin, true, OpenStatuses, VenueBookingStatus.Cancelled, cancellationToken);

    /// <summary>
    /// Only the venue's managers confirm, and only a pending booking. The hold is unchanged, since
    /// both statuses are open.
    /// </summary>
    public Task<BookingResult> ConfirmBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        ChangeBookingAsync(bookingId, callerId, isAdmin, false, [VenueBookingStatus.Pending], VenueBookingStatus.Confirmed, cancellationToken);

    /// <summary>
    /// Declining frees the tables and the hold, because Declined is not an open status.
    /// </summary>
    public Task<BookingResult> DeclineBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        ChangeBookingAsync(bookingId, callerId, isAdmin, false, [VenueBookingStatus.Pending], VenueBookingStatus.Declined, cancellationToken);

    /// <summary>A completed booking is charged from the wallet; its hold is gone with it.</summary>
    public Task<BookingResult> CompleteBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        ChangeBookingAsync(bookingId, callerId, isAdmin, false, [VenueBookingStatus.Confirmed], VenueBookingStatus.Completed, cancellationToken);

    /// <summary>
    /// Total sums the wallet entries, with top-ups positive and charges negative; held sums the
    /// open bookings. For example, a 1000 top-up and a −300 charge give 700, and open bookings of
    /// 400 leave 300 available.
    /// </summary>
    public async Task<VenueBalance> GetBalanceAsync(int venueId, int playerId, CancellationToken cancellationToken = default)
    {
        var total = await db.Set<VenueWalletEntryModel>().Where(e => e.VenueId == venueId && e.PlayerId == playerId).SumAsync(e => e.Amount, cancellationToken);
        // Completed, declined and cancelled bookings hold nothing.
        var held = await Bookings.Where(b => b.VenueId == venueId && b.PlayerId == playerId && OpenStatuses.Contains(b.Status))
            .SumAsync(b => b.Amount, cancellationToken);
        return new VenueBalance(total, held, total - held);
    }

    /// <summary>
    /// Newest entry first, with the higher Id first on equal times.
    /// </summary>
    public async Task<IEnumerable<VenueWalletEntryModel>> GetWalletEntriesAsync(int venueId, int playerId, CancellationToken cancellationToken = default) =>
        await db.Set<VenueWalletEntryModel>().AsNoTracking().Where(e => e.VenueId == venueId && e.PlayerId == playerId)
            .OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id).ToListAsync(cancellationToken);

    /// <summary>A request id already used at the venue is taken as the same top-up, made once.</summary>
    public Task<VenueServiceError> TopUpAsync(int venueId, int playerId, decimal amount, int callerId, bool isAdmin, string? requestId,
        CancellationToken cancellationToken = default) =>
        InVenueLockAsync(venueId, async venue =>
        {
            if (venue is null)
            {
                return VenueServiceError.NotFound;
            }
            // CanTopUpWallet reads the representatives that InVenueLockAsync loaded into the
            // venue.
            if (!CanTopUpWallet(venue, callerId, isAdmin))
            {
                return VenueServiceError.Forbidden;
            }
            // Zero and negative amounts are refused; charges are written only when a booking is
            // completed.
            if (amount <= 0)
            {
                return VenueServiceError.InvalidAmount;
            }
            if (!await db.Set<PlayerModel>().AnyAsync(p => p.Id == playerId, cancellationToken))
            {
                return VenueServiceError.PlayerNotFound;
            }
            // The id is matched across the whole venue, whichever player it was for.
            requestId = Clean(requestId);
            // A repeat returns success without adding an entry, so retries of one top-up credit it
            // once. Under the lock, two concurrent repeats can't both pass this check.
            if (requestId is not null && await db.Set<VenueWalletEntryModel>().AnyAsync(e => e.VenueId == venueId && e.RefId == requestId, cancellationToken))
            {
                return VenueServiceError.None;
            }
            // When there is no request id, a fresh GUID fills RefId, so such top-ups are never
            // taken as repeats.
            db.Add(new VenueWalletEntryModel
            {
                VenueId = venueId, PlayerId = playerId, Kind = VenueWalletEntryKind.TopUp, Amount = amount, RefId = requestId ?? Guid.NewGuid().ToString("N"),
                AuthorId = callerId, CreatedAt = Now,
            });
            await db.SaveChangesAsync(cancellationToken);
            return VenueServiceError.None;
        }, cancellationToken);

    /// <summary>Closes the range: the open bookings in it are cancelled and returned; the closure may be posted on the board.</summary>
    public async Task<(VenueServiceError Error, IEnumerable<VenueBooking>? Bookings)> BlockRangeAsync(int venueId, DateTime from, DateTime to,
        string reason, bool publishAnnouncement, int callerId, bool isAdmin, CancellationToken cancellationToken = default)
    {
        // Both ends are normalised to UTC before they are compared with the stored ranges.
        from = AsUtc(from);
        to = AsUtc(to);
        // The lock hands back the cancelled bookings and the closure, so the chat post happens
        // only after the transaction has committed and the row lock is gone.
        var (error, affected, announcement) = await InVenueLockAsync<(VenueServiceError, List<VenueBooking>?, VenueAnnouncementModel?)>(venueId, async venue =>
        {
            if (venue is null)
            {
                return (VenueServiceError.NotFound, null, null);
            }
            if (!CanManage(venue, callerId, isAdmin))
            {
                return (VenueServiceError.Forbidden, null, null);
            }
            if (from >= to)
            {
                return (VenueServiceError.InvalidWindow, null, null);
            }
            var now = Now;
            // Open bookings that overlap the range by any amount are cancelled whole, not trimmed.
            // For example, a 13:00–15:00 booking against a block starting at 14:00 is cancelled.
            var bookings = await Bookings.Where(b => b.VenueId == venueId && OpenStatuses.Contains(b.Status) && b.From < to && b.To > from)
                .OrderBy(b => b.From).ThenBy(b => b.Id).ToListAsync(cancellationToken);
            // These bookings are tracked, so the SaveChanges below stores the new status, and
            // cancelling releases their holds.
            bookings.ForEach(b => b.Status = VenueBookingStatus.Cancelled);
            // The reason is trimmed once here and reused as the closure's title.
            var block = new VenueBlockModel { VenueId = venueId, From = from, To = to, Reason = reason.Trim(), CreatedById = callerId, CreatedAt = now };
            VenueAnnouncementModel? closure = null;
            if (publishAnnouncement)
            {
                closure = new VenueAnnouncementModel
                {
                    VenueId = venueId, Kind = VenueAnnouncementKind.Closure, Title = block.Reason, From = from, To = to, AuthorId = callerId, CreatedAt = now,
                };
                // The closure is saved first so that its generated Id exists to store on the
                // block; UnblockAsync later removes the closure by that Id.
                db.Add(closure);
                await db.SaveChangesAsync(cancellationToken);
                block.AnnouncementId = closure.Id;
            }
            db.Add(block);
            // Both saves share the lock's transaction, so the closure, the block and the
            // cancellations commit together.
            await db.SaveChangesAsync(cancellationToken);
            return (VenueServiceError.None, bookings, closure);
        }, cancellationToken);
        if (announcement is not null)
        {
            // A failure to reach the chat is logged inside PostToBoardChatAsync and does not undo
            // the committed block.
            await PostToBoardChatAsync(announcement, cancellationToken);
        }
        // The cancelled bookings come back ordered by start; on an error they are null.
        return (error, affected);
    }

    /// <summary>Reopens the range; the closure posted with it leaves the board. Bookings cancelled by the block stay cancelled.</summary>
    public async Task<VenueServiceError> UnblockAsync(int venueId, int blockId, int callerId, bool isAdmin, CancellationToken cancellationToken = default)
    {
        // Runs without the venue lock; it removes only the block and its closure and touches no
        // booking or money.
        var (error, _) = await ManagedVenueAsync(venueId, callerId, isAdmin, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return error;
        }
        var block = await db.Set<VenueBlockModel>().FirstOrDefaultAsync(b => b.Id == blockId && b.VenueId == venueId, cancellationToken);
        if (block is null)
        {
            return VenueServiceError.BlockNotFound;
        }
        db.Remove(block);
        if (block.AnnouncementId is int announcementId)
        {
            // Removing by query loads the closure, if it still exists, and deletes it; if it is
            // already gone, nothing is removed.
            db.RemoveRange(db.Set<VenueAnnouncementModel>().Where(a => a.Id == announcementId));
        }
        await db.SaveChangesAsync(cancellationToken);
        return VenueServiceError.None;
    }

    /// <summary>Pinned first, then newest first.</summary>
    public async Task<IEnumerable<VenueAnnouncementModel>> GetAnnouncementsAsync(int venueId, CancellationToken cancellationToken = default) =>
        await db.Set<VenueAnnouncementModel>().AsNoTracking().Where(a => a.VenueId == venueId)
            .OrderByDescending(a => a.IsPinned).ThenByDescending(a => a.CreatedAt).ThenByDescending(a => a.Id).ToListAsync(cancellationToken);

    /// <summary>The announcement goes on the board and, when the venue has a linked chat, into it.</summary>
    public async Task<(VenueServiceError Error, VenueAnnouncementModel? Announcement)> AddAnnouncementAsync(int venueId, VenueAnnouncementKind kind,
        string title, string? text, DateTime? from, DateTime? to, bool isPinned, int callerId, bool isAdmin,
        CancellationToken cancellationToken = default)
    {
        // Any manager of the venue may post; the venue itself is needed only for the rights check.
        var (error, _) = await ManagedVenueAsync(venueId, callerId, isAdmin, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return (error, null);
        }
        from = from is null ? null : AsUtc(from.Value);
        to = to is null ? null : AsUtc(to.Value);
        // This lifted comparison is true only when both ends are given and from is not before to,
        // so an open-ended or undated announcement passes.
        if (from >= to)
        {
            return (VenueServiceError.InvalidWindow, null);
        }
        var announcement = new VenueAnnouncementModel
        {
            VenueId = venueId, Kind = kind, Title = title.Trim(), Text = Clean(text), From = from, To = to, IsPinned = isPinned, AuthorId = callerId,
            CreatedAt = Now,
        };
        db.Add(announcement);
        await db.SaveChangesAsync(cancellationToken);
        // The post happens after the save, so a failed post's log can name the stored Id. A
        // missing or pending chat link makes it do nothing.
        await PostToBoardChatAsync(announcement, cancellationToken);
        return (VenueServiceError.None, announcement);
    }

    public async Task<VenueServiceError> RemoveAnnouncementAsync(int venueId, int announcementId, int callerId, bool isAdmin,
        CancellationToken cancellationToken = default)
    {
        var (error, _) = await ManagedVenueAsync(venueId, callerId, isAdmin, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return error;
        }
        // The venue is matched too, so an id that belongs to another venue is reported as not
        // found.
        var announcement = await db.Set<VenueAnnouncementModel>().FirstOrDefaultAsync(a => a.Id == announcementId && a.VenueId == venueId, cancellationToken);
        if (announcement is null)
        {
            return VenueServiceError.AnnouncementNotFound;
        }
        // Only the board entry is removed; a message already sent to the chat is left as it is.
        db.Remove(announcement);
        await db.SaveChangesAsync(cancellationToken);
        return VenueServiceError.None;
    }

    /// <summary>
    /// Links a chat known to the bot. The link waits for confirmation in the chat unless the bot has seen the linking manager
    /// there or they moderate venues.
    /// </summary>
    public async Task<VenueServiceError> LinkChatAsync(int venueId, int chatId, int? threadId, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default)
    {
        // Any global venue role counts as admin here. Anyone else must be able to manage the venue
        // through CanManage.
        var (error, venue) = await ManagedVenueAsync(venueId, callerId, role != VenueGlobalRole.None, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return error;
        }
        // Only chats that have a stored record can be linked.
        if (!await db.Set<ChatModel>().AnyAsync(c => c.Id == chatId, cancellationToken))
        {
            return VenueServiceError.ChatNotFound;
        }
        // The venue from ManagedVenueAsync is tracked, so these edits are saved below.
        venue!.ChatId = chatId;
        venue.ChatThreadId = threadId;
        // A caller with a global role links at once. Anyone else gets a pending link unless they
        // are recorded as a member of that chat, and while the link is pending
        // PostToBoardChatAsync posts nothing.
        venue.ChatLinkPending = role == VenueGlobalRole.None
            && !await db.Set<PlayerChatModel>().AnyAsync(m => m.PlayerId == callerId && m.ChatId == chatId, cancellationToken);
        venue.UpdatedAt = Now;
        await db.SaveChangesAsync(cancellationToken);
        return VenueServiceError.None;
    }

    public async Task<VenueServiceError> UnlinkChatAsync(int venueId, int callerId, VenueGlobalRole role, CancellationToken cancellationToken = default)
    {
        var (error, venue) = await ManagedVenueAsync(venueId, callerId, role != VenueGlobalRole.None, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return error;
        }
        // All three fields are cleared, including the pending flag, so no half-linked state
        // remains.
        venue!.ChatId = null;
        venue.ChatThreadId = null;
        venue.ChatLinkPending = false;
        venue.UpdatedAt = Now;
        await db.SaveChangesAsync(cancellationToken);
        return VenueServiceError.None;
    }

    /// <summary>
    /// Moves a booking on to <paramref name="to"/> from one of <paramref name="from"/>; only the venue's managers may, and the
    /// booker too when <paramref name="bookerMay"/>, before the start. Gives the booker's bookings at the venue.
    /// </summary>
    private async Task<BookingResult> ChangeBookingAsync(int bookingId, int callerId, bool isAdmin, bool bookerMay, List<VenueBookingStatus> from,
        VenueBookingStatus to, CancellationToken cancellationToken)
    {
        // Only the venue id is read at first, outside the lock, to know which venue row to lock.
        var venueId = await Bookings.Where(b => b.Id == bookingId).Select(b => (int?)b.VenueId).FirstOrDefaultAsync(cancellationToken);
        if (venueId is null)
        {
            return new(VenueServiceError.BookingNotFound);
        }
        return await InVenueLockAsync(venueId.Value, async venue =>
        {
            // The booking is reloaded inside the lock after the tracker was cleared, so the status
            // checked is the one current under the lock.
            var booking = await Bookings.FirstAsync(b => b.Id == bookingId, cancellationToken);
            var manager = CanManage(venue!, callerId, isAdmin);
            // Managers may act on any booking of the venue. The booker may act only when bookerMay
            // is set, and only cancelling sets it.
            if (!manager && !(bookerMay && booking.PlayerId == callerId))
            {
                return new BookingResult(VenueServiceError.Forbidden);
            }
            var now = Now;
            // The booking must be in one of the from statuses, and a non-manager is also refused
            // once the booking has started.
            if (!from.Contains(booking.Status) || (!manager && booking.From <= now))
            {
                return new(VenueServiceError.BadBookingState);
            }
            booking.Status = to;
            // Completing writes a negative charge tagged with the booking id, and Completed is no
            // longer an open status, so the hold ends at the same moment. For a 400 booking, held
            // drops from 400 to 0 and total from 1000 to 600, while available stays 600.
            if (to == VenueBookingStatus.Completed)
            {
                db.Add(new VenueWalletEntryModel
                {
                    VenueId = booking.VenueId, PlayerId = booking.PlayerId, Kind = VenueWalletEntryKind.Charge, Amount = -booking.Amount,
                    RefId = $"booking:{booking.Id}", CreatedAt = now,
                });
            }
            await db.SaveChangesAsync(cancellationToken);
            // Returns all of the booker's bookings at this venue, not only the changed one, read
            // inside the transaction after the save.
            return new(Bookings: (await GetPlayerBookingsAsync(booking.VenueId, booking.PlayerId, cancellationToken)).ToList());
        }, cancellationToken);
    }

    /// <summary>The venue (tracked, with its representatives) when the caller may manage it.</summary>
    private async Task<(VenueServiceError Error, VenueModel? Venue)> ManagedVenueAsync(int venueId, int callerId, bool isAdmin,
        CancellationToken cancellationToken)
    {
        // The venue is tracked, so callers can change it and save.
        var venue = await Venues.Include(v => v.Representatives).FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        // A missing venue gives NotFound; an existing one the caller may not manage gives
        // Forbidden with no venue.
        return venue is null ? (VenueServiceError.NotFound, null)
            : CanManage(venue, callerId, isAdmin) ? (VenueServiceError.None, venue) : (VenueServiceError.Forbidden, null);
    }

    /// <summary>
    /// Runs the action in a transaction that holds the venue's row, so that the bookings and the money of one venue change one
    /// at a time. The action gets the venue with its representatives, or null.
    /// </summary>
    private Task<T> InVenueLockAsync<T>(int venueId, Func<VenueModel?, Task<T>> action, CancellationToken cancellationToken) =>
        db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // The execution strategy may run this delegate again after a transient failure, so
            // clearing the tracker first drops entities left over from a failed try.
            db.ChangeTracker.Clear();
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            // FOR UPDATE holds the venue's row until commit or rollback, so a second action on the
            // same venue waits here. The venue is not tracked, so changes the action makes to it
            // are not saved.
            var venue = (await db.Set<VenueModel>().FromSqlInterpolated($"SELECT * FROM Venues WHERE Id = {venueId} FOR UPDATE")
                .AsNoTracking().ToListAsync(cancellationToken)).FirstOrDefault();
            if (venue is not null)
            {
                // CanManage and CanTopUpWallet read this list, so it is filled before the action
                // runs.
                venue.Representatives = await db.Set<VenueRepresentativeModel>().AsNoTracking().Where(r => r.VenueId == venueId).ToListAsync(cancellationToken);
            }
            // If the action throws, the commit is skipped, and disposing the transaction rolls it
            // back and releases the lock.
            var result = await action(venue);
            await transaction.CommitAsync(cancellationToken);
            return result;
        });

    /// <summary>The open bookings and the blocks of the venues that overlap the range, per venue.</summary>
    private async Task<(ILookup<int, VenueBooking> Bookings, ILookup<int, VenueBlockModel> Blocks)> UsageAsync(List<int> venueIds, DateTime from,
        DateTime to, CancellationToken cancellationToken)
    {
        // Overlap means From < to and To > from. A booking that only touches an end, such as one
        // ending at 14:00 against a range starting at 14:00, is left out.
        var bookings = await Bookings.AsNoTracking()
            .Where(b => venueIds.Contains(b.VenueId) && OpenStatuses.Contains(b.Status) && b.From < to && b.To > from).ToListAsync(cancellationToken);
        // Blocks have no status, so every stored block that overlaps the range counts.
        var blocks = await db.Set<VenueBlockModel>().AsNoTracking()
            .Where(b => venueIds.Contains(b.VenueId) && b.From < to && b.To > from).ToListAsync(cancellationToken);
        return (bookings.ToLookup(b => b.VenueId), blocks.ToLookup(b => b.VenueId));
    }

    /// <summary>Tables free to book in the range: none when a block overlaps it, else those not kept back and not booked.</summary>
    private static int Free(VenueModel venue, DateTime from, DateTime to, IEnumerable<VenueBooking> bookings, IEnumerable<VenueBlockModel> blocks) =>
        blocks.Any(b => b.From < to && b.To > from) ? 0
            : Math.Max(0, venue.TablesCount - venue.ReservedRemainder - bookings.Where(b => b.From < to && b.To > from).Sum(b => b.Quantity));

    /// <summary>Posts an announcement into the venue's linked chat (and thread); a refused message is logged and dropped.</summary>
    private async Task PostToBoardChatAsync(VenueAnnouncementModel announcement, CancellationToken cancellationToken)
    {
        // The venue is reloaded with its chat, since the announcement carries only the venue id.
        var venue = await Venues.AsNoTracking().Include(v => v.Chat).FirstOrDefaultAsync(v => v.Id == announcement.VenueId, cancellationToken);
        // Nothing is posted when there is no linked chat or the link still awaits confirmation.
        if (venue?.Chat is null || venue.ChatLinkPending)
        {
            return;
        }
        var zone = Zone(venue);
        string Local(DateTime? time) => time is null ? string.Empty : TimeZoneInfo.ConvertTimeFromUtc(time.Value, zone).ToString("yyyy-MM-dd HH:mm");
        // The range is shown only when at least one end exists. With only From set, it reads as
        // the start followed by a dash, and Trim removes the trailing space.
        var range = announcement.From is null && announcement.To is null ? null : $"{Local(announcement.From)} – {Local(announcement.To)}".Trim();
        // Title and text are HTML-encoded because the message is sent as HTML. An empty text or a
        // missing range drops out of the lines.
        var text = string.Join("\n", new[] { $"<b>{WebUtility.HtmlEncode(announcement.Title)}</b>", range, WebUtility.HtmlEncode(announcement.Text) }
            .Where(line => !string.IsNullOrEmpty(line)));
        try
        {
            // The venue's own thread is used when set; otherwise the chat's default topic is used.
            await bot.SendMessage(venue.Chat.TelegramChatId, text, ParseMode.Html, messageThreadId: venue.ChatThreadId ?? venue.Chat.DefaultTopicId,
                cancellationToken: cancellationToken);
        }
        catch (RequestException e)
        {
            // Only Telegram request failures are swallowed here; other exceptions reach the
            // caller.
            logger.LogWarning(e, "Announcement {AnnouncementId} was not posted to the chat of venue {VenueId}", announcement.Id, venue.Id);
        }
    }

    /// <summary>The venue's time zone; UTC when it has none or an unknown one.</summary>
    private static TimeZoneInfo Zone(VenueModel venue) =>
        venue.TimeZone is not null && TimeZoneInfo.TryFindSystemTimeZoneById(venue.TimeZone, out var zone) ? zone : TimeZoneInfo.Utc;

    /// <summary>The UTC time of a time on the zone's clock.</summary>
    private static DateTime ToUtc(DateTime local, TimeZoneInfo zone) => DateTime.SpecifyKind(local - zone.GetUtcOffset(local), DateTimeKind.Utc);

    /// <summary>
    /// The time is checked on the venue's clock, so in a zone with a half-hour offset a local whole
    /// hour falls on a UTC half hour.
    /// </summary>
    private static bool IsHourStart(DateTime utc, TimeZoneInfo zone) => TimeZoneInfo.ConvertTimeFromUtc(utc, zone).Ticks % Hour.Ticks == 0;

    /// <summary>A time without a zone is taken as UTC.</summary>
    private static DateTime AsUtc(DateTime time) => time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
}
