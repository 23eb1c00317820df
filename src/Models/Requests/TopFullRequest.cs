/*
 * Paged ranking query with optional player, location and radius filters.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests
{
    public class TopFullRequest
    {
        public int? PlayerId { get; set; }
        [Range(1, int.MaxValue, ErrorMessage = "CurrentPage must be greater than 0.")]
        public int CurrentPage { get; set; } = 1;
        [Range(1, 1000, ErrorMessage = "PageSize must be between 1 and 1000.")]
        public int? PageSize { get; set; }
        public GeoPoint? Location { get; set; }
        [Range(1, int.MaxValue, ErrorMessage = "DistanceKm must be greater than 0.")]
        public int? DistanceKm { get; set; }
    }
}
