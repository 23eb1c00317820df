/*
 * Filters a paged player search by optional pattern and location.
 */
using System.ComponentModel;

namespace ALDENO.API.Models.Requests
{
    public class SearchPlayerRequest
    {
        public string? Pattern { get; set; }
        public bool IncludeEmptyPlayers { get; set; }
        public GeoPoint? GeoPoint { get; set; }
        /// <summary>
        /// DefaultValue only documents these values; the initializers are what set page 1 and size
        /// 50.
        /// </summary>
        [DefaultValue(1)]
        public int CurrentPage { get; set; } = 1;
        [DefaultValue(50)]
        public int PageSize { get; set; } = 50;
    }
}
