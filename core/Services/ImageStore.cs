/*
 * Stores player avatars as files under a configured folder and keeps one avatar image row per
 * player. Both upload routes, a form file and a downloaded URL, feed one routine. That routine
 * checks that the player exists, writes the bytes under a fresh Guid name, replaces the avatar
 * rows, and deletes the old files only after the rows are saved.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

/// <summary>Images as files <c>{Guid}.png</c> in the folder of the "Images:Folder" setting (relative to the content root).</summary>
public class ImageStore(AldenoDbContext db, IConfiguration configuration, IHostEnvironment environment, HttpClient http) : IImageStore
{
    /// <summary>
    /// When the setting is absent, the folder is "images" under the content root.
    /// </summary>
    private string Folder => Path.Combine(environment.ContentRootPath, configuration["Images:Folder"] ?? "images");

    private string PathOf(Guid name) => Path.Combine(Folder, name + ".png");

    /// <summary>
    /// Returns null when no file exists for that name.
    /// </summary>
    public byte[]? GetAvatar(Guid filename) => File.Exists(PathOf(filename)) ? File.ReadAllBytes(PathOf(filename)) : null;

    public async Task<Guid> SetAvatarImageAsync(int playerId, IFormFile file, CancellationToken cancellationToken)
    {
        await using var content = file.OpenReadStream();
        return await SetAvatarAsync(playerId, content, cancellationToken);
    }

    public async Task SetAvatarImageAsync(int playerId, string avatarUrl)
    {
        // This route takes no cancellation token, so the download and the copy cannot be
        // cancelled.
        await using var content = await http.GetStreamAsync(avatarUrl);
        await SetAvatarAsync(playerId, content, CancellationToken.None);
    }

    private async Task<Guid> SetAvatarAsync(int playerId, Stream content, CancellationToken cancellationToken)
    {
        if (!await db.Players.AnyAsync(p => p.Id == playerId, cancellationToken))
        {
            throw new PlayerNotFoundException(playerId);
        }

        // A new name is used for every upload, so the old file stays on disk until the database
        // rows have been replaced.
        var name = Guid.NewGuid();
        Directory.CreateDirectory(Folder);
        await using (var stream = File.Create(PathOf(name)))
        {
            await content.CopyToAsync(stream, cancellationToken);
        }

        var old = await db.Images.Where(i => i.PlayerId == playerId && i.Type == ImageType.Avatar).ToListAsync(cancellationToken);
        db.Images.RemoveRange(old);
        db.Images.Add(new ImageModel { PlayerId = playerId, Name = name.ToString(), Type = ImageType.Avatar });
        await db.SaveChangesAsync(cancellationToken);
        // Old files go only after the save succeeds; a row whose name is not a Guid leaves its
        // file in place.
        foreach (var image in old)
        {
            if (Guid.TryParse(image.Name, out var oldName))
            {
                File.Delete(PathOf(oldName));
            }
        }
        return name;
    }
}
