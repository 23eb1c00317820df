using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

// issue 15 (venue bookings) stores and maps these; the venue controller only names them so far.

/// <summary>Tables booked by a player at a venue for a time range.</summary>
public class VenueBooking
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public VenueModel? Venue { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int Quantity { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>One line of a player's wallet at a venue.</summary>
public class VenueWalletEntryModel
{
    public int Id { get; set; }
    public VenueWalletEntryKind Kind { get; set; }
    public decimal Amount { get; set; }
    public string Note { get; set; } = string.Empty;
    public string RefId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
