/*
 * Request body of profile values, each nullable so a client may omit any.
 */
namespace ALDENO.API.Models.Requests;

public class ChangeProfileRequest
{
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public bool? ShouldCopyPmToTelegram { get; set; }
}
