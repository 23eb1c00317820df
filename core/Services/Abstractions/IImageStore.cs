namespace ALDENO.Services.Abstractions;

/// <summary>Player images: files on disk, listed in the images table.</summary>
public interface IImageStore
{
    /// <summary>Downloads the image at the URL and makes it the player's avatar.</summary>
    Task SetAvatarImageAsync(int playerId, string avatarUrl);
}
