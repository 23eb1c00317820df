/*
 * Body asking for a password-restore email: a required, format-checked address and an optional UI
 * language.
 */
using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

public class PasswordRestoreRequest
{
    [Required]
    [EmailAddress]
    public string Email { get; set; } = string.Empty;

    /// <summary>The visitor's UI language.</summary>
    public string? LanguageCode { get; set; }
}
