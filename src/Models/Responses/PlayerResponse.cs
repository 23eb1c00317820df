/*
 * Projects a PlayerModel into a public player view: display name, Telegram details, avatar path
 * and the Left and Right hands. Hand also calls GetAvatarPath to resolve a hand's avatar.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public class PlayerResponse
{
    public PlayerResponse(PlayerModel player)
    {
        Id = player.Id;
        Name = player.GetDisplayName();
        IsTelegramUser = player.IsTelegramUser();
        TelegramUsername = player.TelegramUsername;
        // Private messages count as allowed only for a player with a Telegram user id, whatever
        // the IsPMAllowed flag says.
        IsPMAllowed = player.TelegramUserId.HasValue && player.IsPMAllowed;
        LastTokenDate = player.LastTokenDate;
        AvatarPath = GetAvatarPath(player.Images);

        // Only Left and Right hands are exposed. The query is deferred, so it runs again
        // on each enumeration, including serialization.
        Hands = player.Hands
            .Where(hand => hand.HandType is HandType.Left or HandType.Right)
            .Select(hand => new Hand(hand));
    }

    public int Id { get; set; }
    public string Name { get; set; }
    public bool IsTelegramUser { get; set; }
    public string TelegramUsername { get; set; }
    public bool IsPMAllowed { get; set; }
    public DateTime? LastTokenDate { get; set; }
    public string AvatarPath { get; set; }
    public IEnumerable<Hand> Hands { get; set; }

    /// <summary>
    /// Takes the first avatar image, if there is one, and returns its path through PlayerImage. If
    /// no image is an avatar, the result is null.
    /// </summary>
    internal static string GetAvatarPath(IList<ImageModel> images)
    {
        var imageModel = images.FirstOrDefault(i => i.Type == ImageType.Avatar);
        return imageModel is null ? null : new PlayerImage(imageModel).ImagePath;
    }
}
