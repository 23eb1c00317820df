using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Venues;

// issue 15 (venue bookings): tables, availability, bookings, wallets, blocks, announcements and the chat link are written
// there. Until then the directory shows no next free slot and the other calls are not implemented.
public partial class VenueService
{
    public Task<IReadOnlyDictionary<int, VenueNextSlotResult>> ComputeNextSlotsAsync(IReadOnlyList<VenueModel> venues, int travelBufferMinutes,
        int soonWindowHours, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyDictionary<int, VenueNextSlotResult>>(new Dictionary<int, VenueNextSlotResult>());

    public Task<(VenueServiceError Error, IEnumerable<VenueSlot> Slots)> GetAvailabilityAsync(int venueId, DateOnly date,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<BookingResult> BookAsync(int venueId, int playerId, DateTime from, DateTime to, int quantity,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<IEnumerable<VenueBooking>> GetPlayerBookingsAsync(int venueId, int playerId, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<(VenueServiceError Error, IEnumerable<VenueBooking>? Bookings)> GetVenueBookingsAsync(int venueId, int callerId, bool isAdmin,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<VenueBalance> GetBalanceAsync(int venueId, int playerId, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<IEnumerable<VenueWalletEntryModel>> GetWalletEntriesAsync(int venueId, int playerId, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<VenueServiceError> TopUpAsync(int venueId, int playerId, decimal amount, int callerId, bool isAdmin, string? requestId,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<(VenueServiceError Error, IEnumerable<VenueBooking>? Bookings)> BlockRangeAsync(int venueId, DateTime from, DateTime to,
        string reason, bool publishAnnouncement, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<VenueServiceError> UnblockAsync(int venueId, int blockId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<IEnumerable<VenueAnnouncementModel>> GetAnnouncementsAsync(int venueId, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<(VenueServiceError Error, VenueAnnouncementModel? Announcement)> AddAnnouncementAsync(int venueId, VenueAnnouncementKind kind,
        string title, string? text, DateTime? from, DateTime? to, bool isPinned, int callerId, bool isAdmin,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<VenueServiceError> RemoveAnnouncementAsync(int venueId, int announcementId, int callerId, bool isAdmin,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<VenueServiceError> LinkChatAsync(int venueId, int chatId, int? threadId, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<VenueServiceError> UnlinkChatAsync(int venueId, int callerId, VenueGlobalRole role, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<IEnumerable<VenueBooking>> GetPlayerBookingsAllVenuesAsync(int playerId, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<BookingResult> CancelBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<BookingResult> ConfirmBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<BookingResult> DeclineBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<BookingResult> CompleteBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
