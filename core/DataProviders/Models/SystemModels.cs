/*
 * Two plain records with no mapping configured here: an exception a client app reported, with its
 * device and app version, and a player's request for a new language, with optional contacts and
 * whether they can help translate.
 */
namespace ALDENO.DataProviders.Models;

public class ClientExceptionLogModel
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? StackTrace { get; set; }
    public string? DeviceInfo { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public string? AdditionalInfo { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class LanguageRequestModel
{
    public int Id { get; set; }
    public string Language { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public string? ContactEmail { get; set; }
    public string? UiLanguage { get; set; }
    public bool CanHelpTranslate { get; set; }
    public int PlayerId { get; set; }
    public string? AccountEmail { get; set; }
    public string? Client { get; set; }
    public DateTime CreatedAt { get; set; }
}
