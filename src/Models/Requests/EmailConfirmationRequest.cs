using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

public class EmailConfirmationRequest
{
    [Required]
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// ClientInfo below is capped at 512 characters, as in the password change.
    /// </summary>
    public bool RememberMe { get; set; }

    /// <summary>
    /// The signing-in client's own string (e.g. the browser user agent).
    /// </summary>
    [MaxLength(512)]
    public string? ClientInfo { get; set; }
}
