/*
 * Builds a player profile response from a PlayerModel in three shapes. The base constructor copies
 * the profile fields and projects chats, hands and images. The full constructor chains to the base
 * one and adds the self flag, roles and other ratings. ForRttfLinker sets only the id, name, RTTF
 * fields, hands and images. Any property a shape does not set keeps its default, so the nullable
 * ones stay null.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public class PlayerProfileResponse
{
    public PlayerProfileResponse(PlayerModel player)
    {
        Id = player.Id;
        Name = player.GetDisplayName();
        TelegramUserId = player.TelegramUserId;
        TelegramUsername = player.TelegramUsername;
        TelegramName = player.TelegramName;
        Email = player.Email;
        ShouldCopyPmToTelegram = player.ShouldCopyPmToTelegram;
        RttfUserId = player.RttfUserId;
        RttfUsername = player.RttfUsername;
        IsRttfProfileConfirmed = player.IsRttfProfileConfirmed;
        // A missing location stays null; otherwise its X and Y are copied into a new GeoPoint.
        Location = player.Location is { } location ? new GeoPoint(location.X, location.Y) : null;
        Version = player.Version;
        // Select is deferred, so these sequences are projected from the player's collections each
        // time they are enumerated, not when the constructor runs.
        Chats = player.PlayersChats.Select(c => new ChatResponse(c.Chat));
        Hands = player.Hands.Select(h => new Hand(h));
        Images = player.Images.Select(i => new PlayerImage(i));
    }

    /// <summary>The full profile for the player or an admin, with roles and other ratings.</summary>
    public PlayerProfileResponse(PlayerModel player, bool isSelf, IReadOnlyCollection<Role> roles,
        IEnumerable<PlayerOtherRatingModel> otherRatings) : this(player)
    {
        IsSelf = isSelf;
        Roles = roles;
        OtherRatings = OtherRatingResponse.From(otherRatings);
    }

    /// <summary>
    /// Only ForRttfLinker calls this, through its object initializer, which then sets the allowed
    /// fields.
    /// </summary>
    private PlayerProfileResponse()
    {
    }

    /// <summary>What an organizer who linked the RTTF profile may see: no roles, other ratings, e-mail or Telegram data.</summary>
    public static PlayerProfileResponse ForRttfLinker(PlayerModel player) => new()
    {
        Id = player.Id,
        Name = player.GetDisplayName(),
        RttfUserId = player.RttfUserId,
        RttfUsername = player.RttfUsername,
        IsRttfProfileConfirmed = player.IsRttfProfileConfirmed,
        Hands = player.Hands.Select(h => new Hand(h)),
        Images = player.Images.Select(i => new PlayerImage(i)),
    };

    public int Id { get; set; }

    public string? Name { get; set; }

    public long? TelegramUserId { get; set; }

    public string? TelegramUsername { get; set; }

    public string? TelegramName { get; set; }

    public string? Email { get; set; }

    public bool ShouldCopyPmToTelegram { get; set; }

    public int? RttfUserId { get; set; }

    public string? RttfUsername { get; set; }

    public bool IsRttfProfileConfirmed { get; set; }

    public GeoPoint? Location { get; set; }

    public Version Version { get; set; }

    public IEnumerable<ChatResponse>? Chats { get; set; }

    public IEnumerable<Hand>? Hands { get; set; }

    public IEnumerable<PlayerImage>? Images { get; set; }

    /// <summary>
    /// Null unless the full constructor was used, because only that constructor sets it.
    /// </summary>
    public bool? IsSelf { get; set; }

    public IReadOnlyCollection<Role>? Roles { get; set; }

    public IEnumerable<OtherRatingResponse>? OtherRatings { get; set; }
}
