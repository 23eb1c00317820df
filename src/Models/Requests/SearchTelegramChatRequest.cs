/*
 * Paged chat search with optional location; the initializers, not the attributes, set page 1 and
 * size 50.
 */
using System.ComponentModel;

namespace ALDENO.API.Models.Requests
{
    public class SearchTelegramChatRequest
    {
        public GeoPoint? GeoPoint { get; set; }
        [DefaultValue(1)]
        public int CurrentPage { get; set; } = 1;
        [DefaultValue(50)]
        public int PageSize { get; set; } = 50;
    }
}
