/*
 * Copies a guest-link window's open flag and optional closing time into the API shape.
 */
using ALDENO.Tournaments;

namespace ALDENO.API.Models.Tournaments;

public class GuestLinkWindowResponse
{
    public bool Open { get; set; }
    public DateTime? Until { get; set; }

    public static GuestLinkWindowResponse From(GuestLinkWindow window)
        => new()
        {
            Open = window.Open,
            Until = window.Until,
        };
}
