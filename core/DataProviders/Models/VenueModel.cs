using NetTopologySuite.Geometries;

namespace ALDENO.DataProviders.Models;

/// <summary>A place with tables where tournaments are held.</summary>
public class VenueModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public Point? Location { get; set; }
    public int? OwnerUserId { get; set; }
}
