using System.ComponentModel.DataAnnotations;

namespace ALDENO.API.Models.Requests;

/// <summary>
/// "I want to play in my language" — a free-text language and an optional comment.
/// </summary>
public class NewLanguageRequest
{
    /// <summary>
    /// The language is free text, required and at most 100 characters.
    /// </summary>
    [Required]
    [StringLength(100)]
    public string Language { get; set; } = string.Empty;

    [StringLength(1000)]
    public string? Comment { get; set; }

    /// <summary>An optional contact email.</summary>
    [EmailAddress]
    [StringLength(254)]
    public string? ContactEmail { get; set; }

    /// <summary>The language of the page they're looking at.</summary>
    [StringLength(35)]
    public string? UiLanguage { get; set; }

    /// <summary>Willing to help translate the site into the requested language.</summary>
    public bool CanHelpTranslate { get; set; }
}
