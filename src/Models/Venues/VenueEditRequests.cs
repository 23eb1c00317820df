using System.ComponentModel.DataAnnotations;
using ALDENO.Types;

namespace ALDENO.API.Models.Venues;

/// <summary>A venue to register; a point (longitude and latitude) or a place is needed.</summary>
public class CreateVenueRequest
{
    [Required]
    [MaxLength(255)]
    public string Name { get; set; } = string.Empty;
    [MaxLength(64)]
    public string? ShortName { get; set; }
    public double Longitude { get; set; }
    public double Latitude { get; set; }
    public string? Place { get; set; }
    public string? OpeningHours { get; set; }
    public string? Phone { get; set; }
    public string? Telegram { get; set; }
    public string? Site { get; set; }
    public string? Description { get; set; }
    [Range(0, 1000)]
    public int TablesCount { get; set; }
    [Range(0, 1000000)]
    public decimal? PricePerHour { get; set; }
    /// <summary>Tables kept out of booking: 0..TablesCount-1.</summary>
    public int ReservedRemainder { get; set; }
    public bool AutoConfirmBookings { get; set; }
    [MaxLength(64)]
    public string? TimeZone { get; set; }
    /// <summary>Claim the new venue at once, in <see cref="ClaimRole"/> (owner when not given).</summary>
    public bool ClaimOwner { get; set; }
    public VenueClaimRole? ClaimRole { get; set; }
    [MaxLength(255)]
    public string? ClaimContact { get; set; }
    public VenueSourceDto? Source { get; set; }
}

/// <summary>A venue edit: only the fields sent change; the point changes only when both coordinates are sent.</summary>
public class UpdateVenueRequest
{
    [MaxLength(255)]
    public string? Name { get; set; }
    [MaxLength(64)]
    public string? ShortName { get; set; }
    public double? Longitude { get; set; }
    public double? Latitude { get; set; }
    public string? Place { get; set; }
    public string? OpeningHours { get; set; }
    public string? Phone { get; set; }
    public string? Telegram { get; set; }
    public string? Site { get; set; }
    public string? Description { get; set; }
    [Range(0, 1000)]
    public int? TablesCount { get; set; }
    [Range(0, 1000000)]
    public decimal? PricePerHour { get; set; }
    public int? ReservedRemainder { get; set; }
    public bool? AutoConfirmBookings { get; set; }
    [MaxLength(64)]
    public string? TimeZone { get; set; }
}

public class ResolveVenueClaimRequest
{
    public bool Approve { get; set; }
    /// <summary>Why the claim is rejected (needed to reject): no_proof, not_affiliated, duplicate or other.</summary>
    [MaxLength(32)]
    public string? ReasonCode { get; set; }
    /// <summary>Sent to the claimant; required with the "other" reason.</summary>
    [MaxLength(2000)]
    public string? UserMessage { get; set; }
    /// <summary>Kept as a note in the claim's thread, for moderators only.</summary>
    [MaxLength(2000)]
    public string? InternalNote { get; set; }
}

public class AddVenueClaimNoteRequest
{
    [Required]
    [MaxLength(2000)]
    public string Text { get; set; } = string.Empty;
}
