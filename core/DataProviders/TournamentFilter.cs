using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>Which tournaments a list shows.</summary>
public class TournamentFilter
{
    public int? VenueId { get; set; }
    public TournamentStatus? Status { get; set; }
    public bool ExcludeLadders { get; set; }
    /// <summary>Drafts are left out unless this player organizes them.</summary>
    public int? ExcludeDraftsNotOwnedBy { get; set; }
}
