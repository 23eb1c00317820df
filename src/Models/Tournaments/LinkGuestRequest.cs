/*
 * Request body naming the player a guest is linked to, optionally tied to an existing link
 * request.
 */
namespace ALDENO.API.Models.Tournaments;

public class LinkGuestRequest
{
    public int PlayerId { get; set; }

    public int? RequestId { get; set; }
}
