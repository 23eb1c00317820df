/*
 * Describes a player's avatar photo by its original size and crop focus, built from the player's
 * images.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

/// <summary>
/// The player's photo with its original size and the crop focus.
/// </summary>
public class PlayerPhotoResponse
{
    public PlayerPhotoResponse(int width, int height, PhotoFocus focus)
    {
        Width = width;
        Height = height;
        FocusX = focus.X;
        FocusY = focus.Y;
    }

    public int Width { get; set; }
    public int Height { get; set; }
    public double FocusX { get; set; }
    public double FocusY { get; set; }

    internal static PlayerPhotoResponse? From(IEnumerable<ImageModel> images)
    {
        var image = AvatarPath.Select(images);
        // Returns null when no image is selected, the selected one isn't an avatar, or it lacks a
        // width or height, so callers get no photo instead of partial data.
        if (image?.Type != ImageType.Avatar || image.Width is not { } width || image.Height is not { } height)
            return null;
        return new PlayerPhotoResponse(width, height, PhotoFocus.Of(image));
    }
}
