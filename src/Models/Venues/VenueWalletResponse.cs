/*
 * Describes one player's wallet at a venue: the balance totals taken from a VenueBalance, plus the
 * wallet entries, each mapped through VenueWalletEntryResponse.From.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;
using ALDENO.Venues;

namespace ALDENO.API.Models.Venues;

public class VenueWalletResponse
{
    public int VenueId { get; set; }
    public int PlayerId { get; set; }
    public decimal Total { get; set; }
    public decimal Held { get; set; }
    public decimal Available { get; set; }
    public List<VenueWalletEntryResponse> Entries { get; set; } = new();

    /// <summary>
    /// venueId and playerId are echoed from the caller rather than read from the balance or the
    /// entries. Total, Held and Available are copied as given, not recomputed here, and the entries
    /// are materialized into a list at this point.
    /// </summary>
    public static VenueWalletResponse From(int venueId, int playerId, VenueBalance balance,
                                           IEnumerable<VenueWalletEntryModel> entries)
        => new VenueWalletResponse
        {
            VenueId = venueId,
            PlayerId = playerId,
            Total = balance.Total,
            Held = balance.Held,
            Available = balance.Available,
            Entries = entries.Select(VenueWalletEntryResponse.From).ToList(),
        };
}

/// <summary>
/// One wallet ledger entry with its kind, amount, note, reference id and creation time, copied
/// field by field from the model.
/// </summary>
public class VenueWalletEntryResponse
{
    public int Id { get; set; }
    public VenueWalletEntryKind Kind { get; set; }
    public decimal Amount { get; set; }
    public string Note { get; set; }
    public string RefId { get; set; }
    public DateTime CreatedAt { get; set; }

    public static VenueWalletEntryResponse From(VenueWalletEntryModel e)
        => new VenueWalletEntryResponse
        {
            Id = e.Id, Kind = e.Kind, Amount = e.Amount, Note = e.Note, RefId = e.RefId, CreatedAt = e.CreatedAt,
        };
}
