/*
 * Copies a venue table's id, number, name, type and optional hourly price from its model into the
 * API shape.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Models.Venues;

public class VenueTableResponse
{
    public int Id { get; set; }
    public int Number { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public decimal? PricePerHour { get; set; }

    public static VenueTableResponse From(VenueTableModel t)
        => new VenueTableResponse
        {
            Id = t.Id, Number = t.Number, Name = t.Name, Type = t.Type, PricePerHour = t.PricePerHour,
        };
}
