using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

/// <summary>Keeps avatar files in the folder of the "Images:Path" setting, named by a Guid.</summary>
public class ImageStore(AldenoDbContext db, HttpClient http, IConfiguration configuration) : IImageStore
{
    private string Folder => Directory.CreateDirectory(Path.Combine(configuration["Images:Path"] ?? "images", "avatar")).FullName;

    public async Task SetAvatarImageAsync(int playerId, string avatarUrl)
    {
        var bytes = await http.GetByteArrayAsync(avatarUrl);
        var name = Guid.NewGuid().ToString();
        await File.WriteAllBytesAsync(Path.Combine(Folder, name), bytes);
        db.Images.RemoveRange(db.Images.Where(i => i.PlayerId == playerId && i.Type == ImageType.Avatar));
        db.Images.Add(new ImageModel { PlayerId = playerId, Name = name, Type = ImageType.Avatar });
        await db.SaveChangesAsync();
    }
}
