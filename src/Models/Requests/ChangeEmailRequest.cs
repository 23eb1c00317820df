/*
 * Email-change body: a required, format-checked new address with optional current password and
 * language code.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

public class ChangeEmailRequest
{
    [Required]
    [EmailAddress]
    public string NewEmail { get; set; } = string.Empty;
    public string? CurrentPassword { get; set; }
    public string? LanguageCode { get; set; }
}
