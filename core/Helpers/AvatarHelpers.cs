using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Helpers;

public static class AvatarPath
{
    /// <summary>The current avatar: the first avatar image, or null.</summary>
    public static ImageModel? Select(IEnumerable<ImageModel> images) => images.FirstOrDefault(i => i.Type == ImageType.Avatar);
}

/// <summary>The point of a photo (0..1 of width and height) that crops keep in view; the centre unless one is stored.</summary>
public record PhotoFocus(double X, double Y)
{
    public static PhotoFocus Of(ImageModel image) => new(image.FocusX ?? 0.5, image.FocusY ?? 0.5);
}
