/*
 * Wraps an ImageModel as a relative image path plus its type, and accepts only avatar images.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models;

public class PlayerImage
{
    public PlayerImage(ImageModel image)
    {
        ImagePath = GetImagePath(image.Type, image.Name);
        Type = image.Type;
    }

    /// <summary>
    /// An avatar named a.png maps to "Images/avatar/a.png". Any other type throws
    /// ArgumentOutOfRangeException, so the constructor fails for it.
    /// </summary>
    private static string GetImagePath(ImageType type, string name) => type switch
    {
        ImageType.Avatar => "Images/avatar/" + name,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    public string ImagePath { get; set; }
    public ImageType Type { get; set; }
}
