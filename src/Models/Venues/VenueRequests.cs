/*
 * Request bodies for the venue endpoints, whose limits are declared with data-annotation
 * attributes that model validation checks.
 */
using System.ComponentModel.DataAnnotations;
using ALDENO.Types;

namespace ALDENO.API.Models.Venues;

public class ClaimVenueRequest
{
    public VenueClaimRole Role { get; set; }
    [MaxLength(255)]
    public string? Contact { get; set; }
}

public class CreateBookingRequest
{
    [Required]
    public DateTime From { get; set; }
    [Required]
    public DateTime To { get; set; }
    /// <summary>
    /// Quantity falls back to 1 when the body omits it, and any value outside 1 to 100 fails
    /// validation.
    /// </summary>
    [Range(1, 100)]
    public int Quantity { get; set; } = 1;
}

public class TopUpRequest
{
    [Required]
    public int PlayerId { get; set; }
    /// <summary>
    /// Amount must lie between 0.01 and 1000000, so a zero or negative top-up fails validation.
    /// </summary>
    [Range(0.01, 1000000)]
    public decimal Amount { get; set; }
    /// <summary>Optional client-supplied request id.</summary>
    [MaxLength(64)]
    public string? RequestId { get; set; }
}

public class BlockRangeRequest
{
    [Required]
    public DateTime From { get; set; }
    [Required]
    public DateTime To { get; set; }
    [Required]
    [MaxLength(255)]
    public string Reason { get; set; } = string.Empty;
    public bool PublishAnnouncement { get; set; }
}

public class CreateAnnouncementRequest
{
    public VenueAnnouncementKind Kind { get; set; }
    [Required]
    [MaxLength(255)]
    public string Title { get; set; } = string.Empty;
    public string? Text { get; set; }
    /// <summary>
    /// From and To are both optional, so an announcement can carry no time range at all.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public bool IsPinned { get; set; }
}

public class LinkChatRequest
{
    [Required]
    public int ChatId { get; set; }
    public int? ThreadId { get; set; }
}
