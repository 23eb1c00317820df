using Microsoft.AspNetCore.Http;

namespace ALDENO.Services.Abstractions;

/// <summary>Players' images, kept as files.</summary>
public interface IImageStore
{
    /// <summary>The avatar file's bytes, or null when there is no such file.</summary>
    byte[]? GetAvatar(Guid filename);

    /// <summary>Stores the file as the player's avatar in place of the old one and returns its name; PlayerNotFoundException for an unknown player.</summary>
    Task<Guid> SetAvatarImageAsync(int playerId, IFormFile file, CancellationToken cancellationToken);

    /// <summary>Downloads the image at the URL and makes it the player's avatar.</summary>
    Task SetAvatarImageAsync(int playerId, string avatarUrl);
}
