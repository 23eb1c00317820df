/*
 * Shapes venue data for API responses. VenueResponse.From builds the full detail view from a
 * VenueModel plus values the caller computes itself: caller rights, claim status and an optional
 * distance. VenueListItem.From builds the compact list row, which VenuesPageResponse carries
 * together with page info and an optional origin. Both builders apply the same booking rule and
 * pass distances through TournamentResponse.BlurDistance with a precision argument, so distances
 * are reported only as that method returns them. VenueSourceDto goes the other way and turns a
 * validated client body into a VenueSource.
 */
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders.Models;
using ALDENO.Types;
using ALDENO.API.Models.Responses;
using System.ComponentModel.DataAnnotations;
using ALDENO.Extensions;
using ALDENO.Pagination;
using ALDENO.Venues;

namespace ALDENO.API.Models.Venues;

/// <summary>
/// Holds the current caller's rights, computed outside this type. VenueResponse.From copies them
/// into CanManage and CanTopUpWallet, and a null access gives false for both.
/// </summary>
public record VenueCallerAccess(bool CanManage, bool CanTopUpWallet);

public class VenueResponse
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ShortName { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string? Place { get; set; }
    public string? OpeningHours { get; set; }
    public string? Phone { get; set; }
    public string? Telegram { get; set; }
    public string? Site { get; set; }
    public string? Description { get; set; }
    public int? OwnerUserId { get; set; }
    public string? OwnerName { get; set; }
    public string? OwnerAvatarPath { get; set; }
    public List<VenueRepresentativeItem> Representatives { get; set; } = [];
    public bool CanManage { get; set; }
    public bool CanTopUpWallet { get; set; }
    public int? CreatedByUserId { get; set; }
    public bool IsVerified { get; set; }
    public string? ImportSource { get; set; }
    public int TablesCount { get; set; }
    public decimal? PricePerHour { get; set; }
    public int ReservedRemainder { get; set; }
    public bool AutoConfirmBookings { get; set; }
    public BookingMode BookingMode { get; set; }
    /// <summary>True only when the venue has an owner, a price per hour and a booking mode that allows booking.</summary>
    public bool BookingEnabled { get; set; }
    public string? TimeZone { get; set; }
    public int? ChatId { get; set; }
    public string? ChatName { get; set; }
    public int? ChatThreadId { get; set; }
    public bool ChatLinkPending { get; set; }
    public List<VenueTableResponse> Tables { get; set; } = [];
    public List<VenueAnnouncementResponse> Announcements { get; set; } = [];
    public VenueClaimStatus? MyClaimStatus { get; set; }
    public int? DistanceMeters { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Latitude is read from Location.Y and Longitude from Location.X, and both are null when the
    /// venue has no point. When distanceMetersOverride is not null, it replaces v.DistanceMeters
    /// before blurring at geoPrecision, which is 500 by default. Representatives, Tables and
    /// Announcements are enumerated directly, so they must not be null, while OwnerUser and Chat
    /// may be. Representatives are ordered by CreatedAt with PlayerId breaking ties, tables by
    /// Number, and announcements with pinned ones first and the newest first within each group.
    /// </summary>
    public static VenueResponse From(VenueModel v, int geoPrecision = 500, double? distanceMetersOverride = null, VenueClaimStatus? myClaimStatus = null, VenueCallerAccess? access = null)
    {
        // BookingEnabled needs an owner, a price and BookingMode.Auto together. For example, a
        // venue with an owner and a price of 10 but any other mode reports false.
        // AutoConfirmBookings plays no part in this flag.
        return new VenueResponse
        {
            Id = v.Id,
            Name = v.Name,
            ShortName = v.ShortName,
            Latitude = v.Location?.Y,
            Longitude = v.Location?.X,
            Place = v.Place,
            OpeningHours = v.OpeningHours,
            Phone = v.Phone,
            Telegram = v.Telegram,
            Site = v.Site,
            Description = v.Description,
            OwnerUserId = v.OwnerUserId,
            OwnerName = v.OwnerUser?.GetDisplayNameOrLogin(),
            OwnerAvatarPath = v.OwnerUser == null ? null : PlayerResponse.GetAvatarPath(v.OwnerUser.Images),
            Representatives = v.Representatives.OrderBy(r => r.CreatedAt).ThenBy(r => r.PlayerId).Select(VenueRepresentativeItem.From).ToList(),
            CanManage = access?.CanManage ?? false,
            CanTopUpWallet = access?.CanTopUpWallet ?? false,
            CreatedByUserId = v.CreatedByUserId,
            IsVerified = v.IsVerified,
            ImportSource = v.ImportSource,
            TablesCount = v.TablesCount,
            PricePerHour = v.PricePerHour,
            ReservedRemainder = v.ReservedRemainder,
            AutoConfirmBookings = v.AutoConfirmBookings,
            BookingMode = v.BookingMode,
            BookingEnabled = v.OwnerUserId != null && v.PricePerHour != null && v.BookingMode == BookingMode.Auto,
            TimeZone = v.TimeZone,
            ChatId = v.ChatId,
            ChatName = v.Chat?.Name,
            ChatThreadId = v.ChatThreadId,
            ChatLinkPending = v.ChatLinkPending,
            Tables = v.Tables.OrderBy(t => t.Number).Select(VenueTableResponse.From).ToList(),
            Announcements = v.Announcements.OrderByDescending(a => a.IsPinned).ThenByDescending(a => a.CreatedAt).Select(VenueAnnouncementResponse.From).ToList(),
            MyClaimStatus = myClaimStatus,
            DistanceMeters = TournamentResponse.BlurDistance(distanceMetersOverride ?? v.DistanceMeters, geoPrecision),
            CreatedAt = v.CreatedAt,
            UpdatedAt = v.UpdatedAt
        };
    }
}

/// <summary>Client-supplied map place: the provider, its own place id and its link to the place.</summary>
public class VenueSourceDto
{
    /// <summary>
    /// Provider is nullable so that [Required] can detect an absent value rather than seeing the
    /// enum's default. EnumDataType rejects numbers that are not defined MapProvider members.
    /// </summary>
    [Required]
    [EnumDataType(typeof(MapProvider))]
    public MapProvider? Provider { get; set; }

    [Required]
    [MaxLength(255)]
    public string PlaceId { get; set; } = string.Empty;

    /// <summary>The provider's own link to the place.</summary>
    [MaxLength(1024)]
    public string? Url { get; set; }

    /// <summary>
    /// Call this only after validation has passed. Provider!.Value throws InvalidOperationException
    /// when Provider is null, so an unvalidated body fails here instead of producing a source.
    /// </summary>
    internal VenueSource ToSource() => new(Provider!.Value, PlaceId, Url);
}

/// <summary>A paginated page of venues, with an optional <see cref="Origin"/>.</summary>
public class VenuesPageResponse
{
    /// <summary>
    /// Stores the three values as given, and the properties have no setters afterwards. Origin
    /// stays null when the caller omits it.
    /// </summary>
    public VenuesPageResponse(List<VenueListItem> items, PageInfo pageInfo, VenuesOrigin? origin = null)
    {
        Items = items;
        PageInfo = pageInfo;
        Origin = origin;
    }

    public List<VenueListItem> Items { get; }
    public PageInfo PageInfo { get; }
    public VenuesOrigin? Origin { get; }
}

/// <summary>The origin point of a venue listing and where it came from.</summary>
public class VenuesOrigin
{
    public VenuesOriginKind Kind { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string? CountryCode { get; set; }
}

/// <summary>A compact row for venue lists — a subset of <see cref="VenueResponse"/>.</summary>
public class VenueListItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ShortName { get; set; }
    public string? Place { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public int TablesCount { get; set; }
    public decimal? PricePerHour { get; set; }
    public int? OwnerUserId { get; set; }
    public bool BookingEnabled { get; set; }
    public bool IsVerified { get; set; }
    public string? ImportSource { get; set; }
    public int? DistanceMeters { get; set; }
    public bool IsBookable { get; set; }
    public string? OpeningHours { get; set; }
    public string? TimeZone { get; set; }
    public VenueNextSlot? NextSlot { get; set; }

    /// <summary>
    /// Unlike VenueResponse.From, geoPrecision has no default here and there is no distance
    /// override, so the blurred value always comes from v.DistanceMeters. NextSlot is passed
    /// through as given and is null when omitted.
    /// </summary>
    public static VenueListItem From(VenueModel v, int geoPrecision, VenueNextSlot? nextSlot = null)
    {
        // Uses the same rule as VenueResponse's BookingEnabled. This one result feeds both
        // BookingEnabled and IsBookable, so the two fields in a list row always agree.
        var isBookableListed = v.OwnerUserId != null && v.PricePerHour != null && v.BookingMode == BookingMode.Auto;
        return new VenueListItem
        {
            Id = v.Id,
            Name = v.Name,
            ShortName = v.ShortName,
            Place = v.Place,
            Latitude = v.Location?.Y,
            Longitude = v.Location?.X,
            TablesCount = v.TablesCount,
            PricePerHour = v.PricePerHour,
            OwnerUserId = v.OwnerUserId,
            BookingEnabled = isBookableListed,
            IsBookable = isBookableListed,
            IsVerified = v.IsVerified,
            ImportSource = v.ImportSource,
            DistanceMeters = TournamentResponse.BlurDistance(v.DistanceMeters, geoPrecision),
            OpeningHours = v.OpeningHours,
            TimeZone = v.TimeZone,
            NextSlot = nextSlot
        };
    }
}

/// <summary>The next free hour for a venue.</summary>
public class VenueNextSlot
{
    /// <summary>Start of the slot.</summary>
    public DateTime HourUtc { get; set; }
    /// <summary>Free tables in that slot.</summary>
    public int Free { get; set; }
    public bool WithinWindow { get; set; }
}
