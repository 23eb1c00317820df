/*
 * Body of a private message with an optional location; content defaults to empty.
 */
namespace ALDENO.API.Models.Requests
{
    public class SendPrivateMessageRequest
    {
        public string Content { get; set; } = string.Empty;
        public GeoPoint? GeoPoint { get; set; }
    }
}
