using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

public class ImageModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    /// <summary>The file name (a Guid with its extension).</summary>
    public string Name { get; set; } = string.Empty;
    public ImageType Type { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
}
