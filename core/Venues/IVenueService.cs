using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.Venues;

/// <summary>
/// The venues: directory, registration and edits, claims and their moderation, representatives, and their
/// bookings, wallets, blocks, announcements and the linked chat. Rights are decided here from the caller.
/// </summary>
public interface IVenueService
{
    /// <summary>A page of venues matching the query, nearest first when there is an origin (with their distances set).</summary>
    Task<(List<VenueModel> Items, PageInfo Page)> ListVenuesAsync(string? query, bool mine, bool bookableOnly, int callerId, Point? origin,
        PageInfo pageInfo, CancellationToken cancellationToken = default);

    /// <summary>The next free hour of each venue, keyed by venue id; a venue without one is left out.</summary>
    Task<IReadOnlyDictionary<int, VenueNextSlotResult>> ComputeNextSlotsAsync(IReadOnlyList<VenueModel> venues, int travelBufferMinutes,
        int soonWindowHours, CancellationToken cancellationToken = default);

    /// <summary>The venues the player owns or represents, with their representatives.</summary>
    Task<IEnumerable<ManagedVenue>> GetManagedVenuesAsync(int callerId, CancellationToken cancellationToken = default);

    /// <summary>Whether the caller may manage the venue; needs its representatives loaded.</summary>
    bool CanManage(VenueModel venue, int callerId, bool isAdmin);

    /// <summary>Whether the caller may top up wallets at the venue; needs its representatives loaded.</summary>
    bool CanTopUpWallet(VenueModel venue, int callerId, bool isAdmin);

    /// <summary>Venues with a name like this one, near the point when one is given.</summary>
    Task<IEnumerable<VenueModel>> FindNearDuplicatesAsync(string name, Point? location, CancellationToken cancellationToken = default);

    /// <summary>
    /// The venue, or null. With <paramref name="locations"/> its owner, representatives, tables, announcements and chat are loaded;
    /// with <paramref name="setDistance"/> its distance from <paramref name="from"/> is set.
    /// </summary>
    Task<VenueModel?> GetVenueAsync(int venueId, bool locations, bool includeTournaments, Point? from, bool setDistance,
        CancellationToken cancellationToken = default);

    /// <summary>The status of the caller's latest claim on the venue; null when there is none.</summary>
    Task<VenueClaimStatus?> GetMyClaimStatusAsync(int venueId, int callerId, CancellationToken cancellationToken = default);

    Task<CreateResult> CreateVenueAsync(CreateVenueInput input, int callerId, VenueGlobalRole role, CancellationToken cancellationToken = default);

    Task<VenueResult> UpdateVenueAsync(int venueId, UpdateVenueInput input, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default);

    Task<ClaimResult> ClaimAsync(int venueId, int callerId, VenueClaimRole role, string? contact, CancellationToken cancellationToken = default);

    Task<(VenueServiceError Error, IEnumerable<VenueSlot> Slots)> GetAvailabilityAsync(int venueId, DateOnly date,
        CancellationToken cancellationToken = default);

    Task<BookingResult> BookAsync(int venueId, int playerId, DateTime from, DateTime to, int quantity, CancellationToken cancellationToken = default);

    Task<IEnumerable<VenueBooking>> GetPlayerBookingsAsync(int venueId, int playerId, CancellationToken cancellationToken = default);

    Task<(VenueServiceError Error, IEnumerable<VenueBooking>? Bookings)> GetVenueBookingsAsync(int venueId, int callerId, bool isAdmin,
        CancellationToken cancellationToken = default);

    Task<VenueBalance> GetBalanceAsync(int venueId, int playerId, CancellationToken cancellationToken = default);

    Task<IEnumerable<VenueWalletEntryModel>> GetWalletEntriesAsync(int venueId, int playerId, CancellationToken cancellationToken = default);

    Task<VenueServiceError> TopUpAsync(int venueId, int playerId, decimal amount, int callerId, bool isAdmin, string? requestId,
        CancellationToken cancellationToken = default);

    Task<(VenueServiceError Error, IEnumerable<VenueBooking>? Bookings)> BlockRangeAsync(int venueId, DateTime from, DateTime to, string reason,
        bool publishAnnouncement, int callerId, bool isAdmin, CancellationToken cancellationToken = default);

    Task<VenueServiceError> UnblockAsync(int venueId, int blockId, int callerId, bool isAdmin, CancellationToken cancellationToken = default);

    Task<IEnumerable<VenueAnnouncementModel>> GetAnnouncementsAsync(int venueId, CancellationToken cancellationToken = default);

    Task<(VenueServiceError Error, VenueAnnouncementModel? Announcement)> AddAnnouncementAsync(int venueId, VenueAnnouncementKind kind, string title,
        string? text, DateTime? from, DateTime? to, bool isPinned, int callerId, bool isAdmin, CancellationToken cancellationToken = default);

    Task<VenueServiceError> RemoveAnnouncementAsync(int venueId, int announcementId, int callerId, bool isAdmin,
        CancellationToken cancellationToken = default);

    Task<VenueServiceError> LinkChatAsync(int venueId, int chatId, int? threadId, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default);

    Task<VenueServiceError> UnlinkChatAsync(int venueId, int callerId, VenueGlobalRole role, CancellationToken cancellationToken = default);

    /// <summary>The claims in this status, grouped per venue.</summary>
    Task<IEnumerable<VenueClaimGroupData>> GetClaimGroupsAsync(VenueClaimStatus status, VenueClaimOriginFilter originFilter,
        CancellationToken cancellationToken = default);

    Task<ResolveClaimResult> ResolveClaimAsync(int claimId, ResolveClaimInput input, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default);

    /// <summary>The notes of a claim, oldest first, with their authors.</summary>
    Task<IReadOnlyList<VenueClaimNoteModel>> GetClaimNotesAsync(int claimId, CancellationToken cancellationToken = default);

    /// <summary>The note added; null when there is no such claim.</summary>
    Task<VenueClaimNoteModel?> AddClaimNoteAsync(int claimId, string text, int authorId, CancellationToken cancellationToken = default);

    Task<(VenueServiceError Error, IEnumerable<VenueRepresentativeModel> Reps)> GetRepresentativesAsync(int venueId, int callerId,
        CancellationToken cancellationToken = default);

    Task<AddRepResult> AddRepresentativeAsync(int venueId, int playerId, VenueRepresentativePermissions permissions, int callerId,
        VenueGlobalRole role, CancellationToken cancellationToken = default);

    Task<VenueServiceError> UpdateRepresentativeAsync(int venueId, int playerId, VenueRepresentativePermissions permissions, int callerId,
        VenueGlobalRole role, CancellationToken cancellationToken = default);

    /// <summary>A representative may remove themselves.</summary>
    Task<VenueServiceError> RemoveRepresentativeAsync(int venueId, int playerId, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default);

    /// <summary>The pending representative requests of a venue, for its owner.</summary>
    Task<(VenueServiceError Error, IEnumerable<VenueClaimModel> Claims)> GetRepresentativeClaimsAsync(int venueId, int callerId,
        CancellationToken cancellationToken = default);

    Task<ResolveRepClaimResult> ResolveRepresentativeClaimAsync(int venueId, int claimId, bool approve, string? userMessage, int callerId,
        VenueGlobalRole role, CancellationToken cancellationToken = default);

    Task<IEnumerable<VenueBooking>> GetPlayerBookingsAllVenuesAsync(int playerId, CancellationToken cancellationToken = default);

    Task<BookingResult> CancelBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default);

    Task<BookingResult> ConfirmBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default);

    Task<BookingResult> DeclineBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default);

    Task<BookingResult> CompleteBookingAsync(int bookingId, int callerId, bool isAdmin, CancellationToken cancellationToken = default);
}
