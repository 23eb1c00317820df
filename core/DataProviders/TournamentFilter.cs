using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>The filters of the tournament board.</summary>
public class TournamentFilter
{
    public int? VenueId { get; set; }
    public TournamentStatus? Status { get; set; }
    /// <summary>Any of these; null or empty is no filter.</summary>
    public TournamentStatus[]? Statuses { get; set; }
    public TournamentType? TournamentType { get; set; }
    public bool ExcludeLadders { get; set; }
    public TournamentAccess? Access { get; set; }
    public int? ChatId { get; set; }
    /// <summary>Only tournaments this player organizes, co-organizes or takes part in.</summary>
    public int? ParticipantOrOrganizerId { get; set; }
    /// <summary>Hide upcoming tournaments whose registration deadline passed.</summary>
    public bool HideExpiredRegistrations { get; set; }
    public bool HideEmptyCancelled { get; set; }
    public bool OnlyFreeSeats { get; set; }
    /// <summary>The signed-in caller, 0 for none.</summary>
    public int RequesterId { get; set; }
    /// <summary>Drafts are shown only to their organizer and co-organizers (none for 0).</summary>
    public int ExcludeDraftsNotOwnedBy { get; set; }
    /// <summary>Load the matches of running tournaments (for the caller's next match).</summary>
    public bool IncludeMatchesForActive { get; set; }
}
