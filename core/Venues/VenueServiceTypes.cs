using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Venues;

/// <summary>Why a venue operation failed; <see cref="None"/> is success.</summary>
public enum VenueServiceError
{
    None = 0,
    NotFound,
    Forbidden,
    InvalidAddress,
    AlreadyOwned,
    ClaimAlreadyPending,
    BookingDisabled,
    InvalidWindow,
    NotEnoughTables,
    InsufficientFunds,
    BookingNotFound,
    BadBookingState,
    InvalidReservedRemainder,
    AnnouncementNotFound,
    BlockNotFound,
    ChatNotFound,
    InvalidAmount,
    ClaimNotFound,
    ClaimAlreadyResolved,
    ClaimReasonRequired,
    ClaimInvalidReason,
    ClaimMessageRequired,
    RepresentativeRequestNotOwner,
    RepresentativeAlreadyExists,
    RepresentativeNotFound,
    RepresentativeIsOwner,
    PlayerNotFound,
    NoteNotFound,
}

/// <summary>The caller's venue rights that come from their account roles rather than from a venue.</summary>
public enum VenueGlobalRole
{
    None,
    /// <summary>Moderates venues and their claims.</summary>
    Moderator,
    Admin,
}

/// <summary>Which claims the moderation queue shows: all, those made by the venue's creator, or the others.</summary>
public enum VenueClaimOriginFilter
{
    All,
    NewVenue,
    ExistingVenue,
}

public record VenueResult(VenueServiceError Error = VenueServiceError.None)
{
    public bool Ok => Error == VenueServiceError.None;
}

public record CreateResult(VenueServiceError Error = VenueServiceError.None, VenueModel? Venue = null) : VenueResult(Error);

/// <param name="AlreadyExisted">The same claim was already on file; nothing new was stored.</param>
public record ClaimResult(VenueServiceError Error = VenueServiceError.None, bool AlreadyExisted = false) : VenueResult(Error);

public record BookingResult(VenueServiceError Error = VenueServiceError.None, IReadOnlyList<VenueBooking>? Bookings = null) : VenueResult(Error);

public record ResolveClaimResult(VenueServiceError Error = VenueServiceError.None, VenueClaimModel? Claim = null, bool OwnershipTransferred = false,
    int? PreviousOwnerId = null, IReadOnlyList<int>? RemovedRepresentativeIds = null) : VenueResult(Error);

public record AddRepResult(VenueServiceError Error = VenueServiceError.None, VenueRepresentativeModel? Representative = null) : VenueResult(Error);

public record ResolveRepClaimResult(VenueServiceError Error = VenueServiceError.None, VenueClaimModel? Claim = null) : VenueResult(Error);

public record CreateVenueInput(string Name, string? ShortName, Point Location, string? Place, string? OpeningHours, string? Phone, string? Telegram,
    string? Site, string? Description, int TablesCount, decimal? PricePerHour, int ReservedRemainder, bool AutoConfirmBookings, string? TimeZone,
    bool ClaimOwner, VenueClaimRole? ClaimRole, string? ClaimContact, VenueSource? Source);

/// <summary>A venue edit; null leaves a field as it is.</summary>
public record UpdateVenueInput(string? Name, string? ShortName, Point? Location, string? Place, string? OpeningHours, string? Phone, string? Telegram,
    string? Site, string? Description, int? TablesCount, decimal? PricePerHour, int? ReservedRemainder, bool? AutoConfirmBookings, string? TimeZone);

/// <param name="ReasonCode">Why a claim is rejected: one of <see cref="VenueClaimReasons.All"/>.</param>
/// <param name="InternalNote">Kept as a note in the claim's thread.</param>
public record ResolveClaimInput(bool Approve, string? ReasonCode, string? UserMessage, string? InternalNote);

/// <summary>The map place a venue was registered from.</summary>
public record VenueSource(MapProvider Provider, string PlaceId, string? Url);

/// <summary>The reason codes a claim can be rejected with.</summary>
public static class VenueClaimReasons
{
    public const string Other = "other";

    public static readonly string[] All = ["no_proof", "not_affiliated", "duplicate", Other];
}

public static class VenueClaimRouting
{
    /// <summary>A representative request on a venue with an owner is the owner's to decide; every other claim is moderated.</summary>
    public static bool IsOwnerDecision(VenueClaimRole role, int? ownerUserId) => role == VenueClaimRole.Representative && ownerUserId != null;
}

/// <summary>A venue the player manages, as its owner or as a representative.</summary>
public record ManagedVenue(VenueModel Venue, bool IsOwner, VenueRepresentativePermissions Permissions);

/// <summary>One venue of the moderation queue with its claims.</summary>
public record VenueClaimGroupData(VenueModel Venue, IEnumerable<VenueClaimData> Claims);

public record VenueClaimData(VenueClaimModel Claim, VenueClaimNoteModel? LastNote, int NotesCount);

/// <summary>The next hour a venue has free tables in; <c>WithinWindow</c> when it starts within the soon window from now.</summary>
public record VenueNextSlotResult(DateTime HourUtc, int Free, bool WithinWindow);

/// <summary>One hour of a venue's day and the tables free to book in it.</summary>
public record VenueSlot(DateTime HourUtc, int Free);

/// <summary>A player's money at a venue: everything paid in less charges, the part open bookings hold, and the rest.</summary>
public record VenueBalance(decimal Total, decimal Held, decimal Available);
