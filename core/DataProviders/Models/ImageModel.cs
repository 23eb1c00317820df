using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

public class ImageModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    /// <summary>The Guid of the file, as the image path <c>Images/avatar/{Name}</c> gives it.</summary>
    public string Name { get; set; } = string.Empty;
    public ImageType Type { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    /// <summary>The crop focus, 0..1 of width and height.</summary>
    public double? FocusX { get; set; }
    public double? FocusY { get; set; }
}
