/*
 * Token-based password reset body; the new password needs at least eight characters.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

public class PasswordResetRequest
{
    [Required]
    public string Token { get; set; } = string.Empty;

    [Required]
    [MinLength(8)]
    public string NewPassword { get; set; } = string.Empty;
}
