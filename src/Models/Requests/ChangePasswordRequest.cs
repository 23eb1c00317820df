using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

public class ChangePasswordRequest
{
    /// <summary>
    /// At least 8 characters; no other strength rule is applied here.
    /// </summary>
    [Required]
    [MinLength(8)]
    public string NewPassword { get; set; } = string.Empty;
    public string? CurrentPassword { get; set; }
    /// <summary>
    /// ClientInfo below is capped at 512 characters by validation.
    /// </summary>
    public bool RememberMe { get; set; }

    /// <summary>
    /// The signing-in client's own string (e.g. the browser user agent).
    /// </summary>
    [MaxLength(512)]
    public string? ClientInfo { get; set; }
}
