using System.ComponentModel.DataAnnotations;
using ALDENO.DataProviders.Models;
using ALDENO.Types;
using ALDENO.Extensions;
using ALDENO.API.Models.Responses;

namespace ALDENO.API.Models.Venues;

/// <summary>
/// A representative as it appears in venue details: id, display name and avatar.
/// </summary>
public class VenueRepresentativeItem
{
    public int PlayerId { get; set; }
    public string Name { get; set; } = "";
    public string? AvatarPath { get; set; }

    /// <summary>
    /// If Player was not loaded, the name falls back to "#" plus the id (player 42 gives "#42") and
    /// AvatarPath stays null.
    /// </summary>
    public static VenueRepresentativeItem From(VenueRepresentativeModel r) => new()
    {
        PlayerId = r.PlayerId,
        Name = r.Player?.GetDisplayNameOrLogin() ?? $"#{r.PlayerId}",
        AvatarPath = r.Player == null ? null : PlayerResponse.GetAvatarPath(r.Player.Images)
    };
}

/// <summary>
/// A <see cref="VenueRepresentativeItem"/> with its <see cref="Permissions"/> and the time it was added.
/// </summary>
public class VenueRepresentativeResponse : VenueRepresentativeItem
{
    public List<VenueRepresentativePermissions> Permissions { get; set; } = [];
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Hides the base From with new. A call through the base type gives a plain item without
    /// permissions or CreatedAt.
    /// </summary>
    public static new VenueRepresentativeResponse From(VenueRepresentativeModel r)
    {
        var item = VenueRepresentativeItem.From(r);
        return new VenueRepresentativeResponse
        {
            PlayerId = item.PlayerId,
            Name = item.Name,
            AvatarPath = item.AvatarPath,
            Permissions = VenueRepresentativePermissionList.ToList(r.Permissions),
            CreatedAt = r.CreatedAt
        };
    }
}

/// <summary>Representative claim with a summary of the claimant's profile.</summary>
public class VenueRepresentativeClaimItem
{
    /// <summary>
    /// Id of the claim itself, not of the claimant.
    /// </summary>
    public int Id { get; set; }
    public int VenueId { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public string? UserNick { get; set; }
    public int? UserRating { get; set; }
    public int? UserGames { get; set; }
    public DateTime? UserJoinedAt { get; set; }
    public string? UserAvatarPath { get; set; }
    public string? Contact { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Reads claim.User and its Hands and Images without a null check, so the User navigation must
    /// be loaded before this is called.
    /// </summary>
    public static VenueRepresentativeClaimItem From(VenueClaimModel claim)
    {
        var user = claim.User;
        // Rating and game count come only from the Left hand. A claimant without one gets null
        // for both.
        var hand = user.Hands.FirstOrDefault(h => h.HandType == HandType.Left);
        return new VenueRepresentativeClaimItem
        {
            Id = claim.Id,
            VenueId = claim.VenueId,
            UserId = user.Id,
            UserName = user.GetDisplayNameOrLogin(),
            UserNick = user.TelegramUsername,
            UserRating = hand?.Rating,
            UserGames = hand?.Games,
            UserJoinedAt = user.CreatedAt,
            UserAvatarPath = PlayerResponse.GetAvatarPath(user.Images),
            Contact = claim.Contact,
            CreatedAt = claim.CreatedAt
        };
    }
}

/// <summary>
/// Owner adds a player as a representative, with a chosen permission set.
/// </summary>
public class AddVenueRepresentativeRequest
{
    /// <summary>
    /// The range rejects zero and negative ids during model validation. A positive id can still
    /// name no player, which the service reports as PlayerNotFound.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int PlayerId { get; set; }
    /// <summary>
    /// Each element is one flag. VenueRepresentativePermissionList.FromList combines them, so
    /// duplicates and an empty list are allowed.
    /// </summary>
    public List<VenueRepresentativePermissions> Permissions { get; set; } = [];
}

/// <summary>
/// Lists the full permission set to store, one element per flag, as in
/// AddVenueRepresentativeRequest.
/// </summary>
public class UpdateVenueRepresentativeRequest
{
    public List<VenueRepresentativePermissions> Permissions { get; set; } = [];
}

public class ResolveRepresentativeClaimRequest
{
    public bool Approve { get; set; }

    /// <summary>Required when rejecting with the 'other' reason; shown to the claimant.</summary>
    [MaxLength(2000)]
    public string? UserMessage { get; set; }
}

public static class VenueRepresentativePermissionList
{
    /// <summary>Flag value -&gt; one DTO element per set permission; skips <see cref="VenueRepresentativePermissions.None"/>.</summary>
    public static List<VenueRepresentativePermissions> ToList(VenueRepresentativePermissions permissions)
    {
        // HasFlag would be true for None on any value, so None is skipped here. A combined enum
        // member, if one is defined, is listed next to its single flags.
        return Enum.GetValues<VenueRepresentativePermissions>().Where(p => p != VenueRepresentativePermissions.None && permissions.HasFlag(p)).ToList();
    }

    /// <summary>One DTO element per flag -&gt; combined flag value; null gives <see cref="VenueRepresentativePermissions.None"/>.</summary>
    public static VenueRepresentativePermissions FromList(IEnumerable<VenueRepresentativePermissions>? permissions)
    {
        // A null list gives None, so the representative has no permissions rather than the request
        // failing.
        if (permissions == null)
        {
            return VenueRepresentativePermissions.None;
        }
        // OR-ing makes order and duplicates irrelevant. [A, A, B] gives A | B.
        return permissions.Aggregate(VenueRepresentativePermissions.None, (all, p) => all | p);
    }
}
