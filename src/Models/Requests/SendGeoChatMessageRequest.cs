/*
 * Body for posting a geo-chat message: required text with an optional location.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

public class SendGeoChatMessageRequest
{
    [Required]
    public string Content { get; set; } = string.Empty;
    public GeoPoint? GeoPoint { get; set; }
}
