/*
 * The player entity: names, Telegram and e-mail account data, location points, Rttf profile
 * fields, tournament and contact settings, and collections of the player's images, hands, chats,
 * other ratings, roles and refresh tokens. ToString returns the name the player is shown under.
 */
using NetTopologySuite.Geometries;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

public class PlayerModel
{
    public int Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// When set, CustomName takes precedence over Name, as HandModel.Name shows.
    /// </summary>
    public string? CustomName { get; set; }
    /// <summary>
    /// Set to the current UTC time when the object is constructed, so a new player gets its
    /// creation time without the caller setting it; for a loaded row the stored value overwrites
    /// it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public long? TelegramUserId { get; set; }
    public string? TelegramUsername { get; set; }
    public string? TelegramName { get; set; }
    public bool IsPMAllowed { get; set; }
    public DateTime? LastTokenDate { get; set; }

    public string? Email { get; set; }
    public bool IsEmailVerified { get; set; }
    public string? PasswordHash { get; set; }
    public bool ShouldCopyPmToTelegram { get; set; }
    public string? LanguageCode { get; set; }
    public Version? Version { get; set; }

    public Point? Location { get; set; }
    public Point? LastGameLocation { get; set; }

    public int? RttfUserId { get; set; }
    public string? RttfUsername { get; set; }
    public string? RttfCity { get; set; }
    public int? RttfBornYear { get; set; }
    public bool IsRttfProfileConfirmed { get; set; }
    public int? RttfLinkedByPlayerId { get; set; }

    public bool IsTournamentGuest { get; set; }
    public string? ContactPhone { get; set; }
    public bool ShowPhoneToPlayers { get; set; }
    public bool ShowPhoneToOrganizers { get; set; }
    /// <summary>The country the player lives in (ISO 3166-1 alpha-2), as set in the profile.</summary>
    public string? LiveCountryCode { get; set; }
    public HandSide? MainHand { get; set; }

    public IList<ImageModel> Images { get; set; } = new List<ImageModel>();
    /// <summary>
    /// The collections start empty so code can add to them on a new player; on a player read from
    /// the database they stay empty unless the query loads them.
    /// </summary>
    public IList<HandModel> Hands { get; set; } = new List<HandModel>();
    public ICollection<PlayerChatModel> PlayersChats { get; set; } = new List<PlayerChatModel>();
    public ICollection<PlayerOtherRatingModel> OtherRatings { get; set; } = new List<PlayerOtherRatingModel>();
    public ICollection<PlayerRoleModel> Roles { get; set; } = new List<PlayerRoleModel>();
    public ICollection<RefreshTokenModel> RefreshTokens { get; set; } = new List<RefreshTokenModel>();

    /// <summary>The name the player is shown under.</summary>
    public override string ToString() => ALDENO.Extensions.PlayerModelExtensions.GetDisplayNameOrLogin(this);
}
