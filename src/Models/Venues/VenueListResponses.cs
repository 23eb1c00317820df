/*
 * These are the response shapes for venue lists. One is a venue the caller manages, with its
 * ownership, permissions and a wallet top-up flag that the caller works out. The other is the
 * claim moderation queue, where each group is mapped through VenueClaimGroup.From.
 */
using ALDENO.Types;
using ALDENO.Venues;

namespace ALDENO.API.Models.Venues;

/// <summary>A venue the caller manages, and their rights there.</summary>
public class ManagedVenueResponse
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ShortName { get; set; }
    public string? Place { get; set; }
    public bool IsOwner { get; set; }
    public List<VenueRepresentativePermissions> Permissions { get; set; } = [];
    public bool CanTopUpWallet { get; set; }

    /// <summary>
    /// canTopUpWallet is passed in by the caller and is not read from m. The permissions value is
    /// turned into a list by VenueRepresentativePermissionList.ToList.
    /// </summary>
    public static ManagedVenueResponse From(ManagedVenue m, bool canTopUpWallet) => new()
    {
        Id = m.Venue.Id,
        Name = m.Venue.Name,
        ShortName = m.Venue.ShortName,
        Place = m.Venue.Place,
        IsOwner = m.IsOwner,
        Permissions = VenueRepresentativePermissionList.ToList(m.Permissions),
        CanTopUpWallet = canTopUpWallet,
    };
}

/// <summary>The venue-claim moderation queue, one group per venue.</summary>
public class VenueClaimsPageResponse
{
    public List<VenueClaimGroup> Groups { get; set; } = [];

    /// <summary>
    /// The groups keep the order of the input sequence.
    /// </summary>
    public static VenueClaimsPageResponse From(IEnumerable<VenueClaimGroupData> groups) => new() { Groups = [.. groups.Select(VenueClaimGroup.From)] };
}
