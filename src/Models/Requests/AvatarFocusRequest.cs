/*
 * Body for setting the avatar crop focus, with both coordinates required.
 */
namespace ALDENO.API.Models.Requests;

public class AvatarFocusRequest
{
    public required double FocusX { get; set; }
    public required double FocusY { get; set; }
}
