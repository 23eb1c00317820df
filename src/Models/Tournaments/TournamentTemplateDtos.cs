using System.ComponentModel.DataAnnotations;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Tournaments.Templates;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>A tournament template: a saved plan — the form's settings + the stages scheme — to create a tournament from.</summary>
public class TournamentTemplateResponse
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Scope decides who sees the template; VenueId and VenueName only carry meaning for a
    /// club-scoped one.
    /// </summary>
    public TournamentTemplateScope Scope { get; set; }
    public int? VenueId { get; set; }
    public string? VenueName { get; set; }
    public int AuthorId { get; set; }
    /// <summary>
    /// Empty when Author was not loaded, so load Author before calling From or the name comes back
    /// blank.
    /// </summary>
    public string AuthorName { get; set; } = string.Empty;
    public TournamentTemplateKind Kind { get; set; }
    /// <summary>
    /// Data is passed as the same object, not copied; changing the response's Data changes the
    /// model's.
    /// </summary>
    public TournamentTemplateData Data { get; set; } = new();
    public int Uses { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Builds a response from a model with its Author (and Venue) loaded.</summary>
    internal static TournamentTemplateResponse From(TournamentTemplateModel m) => new()
    {
        Id = m.Id, Name = m.Name, Scope = m.Scope, VenueId = m.VenueId, VenueName = m.Venue?.Name,
        AuthorId = m.AuthorId, AuthorName = m.Author?.GetDisplayNameOrLogin() ?? string.Empty,
        Kind = m.Kind, Uses = m.Uses, CreatedAt = m.CreatedAt, UpdatedAt = m.UpdatedAt, Data = m.Data,
    };
}

/// <summary>Save the current plan as a template.</summary>
public class CreateTournamentTemplateRequest
{
    [Required, MaxLength(100)] public string Name { get; set; } = string.Empty;
    [Required] public TournamentTemplateData Data { get; set; } = new();
    /// <summary>
    /// Left out of the request, the enum's default value is what gets saved.
    /// </summary>
    public TournamentTemplateScope Scope { get; set; }
    /// <summary>The club a Club-scope template belongs to (the caller must be its organizer).</summary>
    public int? VenueId { get; set; }
    /// <summary>Tournament or Ladder.</summary>
    public TournamentTemplateKind Kind { get; set; }
}

/// <summary>What to change in a template: the settings saved in it (Data; a full set, "Save from current plan") and/or its Kind (toggled in place).</summary>
public class UpdateTournamentTemplateRequest
{
    /// <summary>
    /// Null leaves the name unchanged; every field here is optional, so a request may change any
    /// subset.
    /// </summary>
    [MaxLength(100)] public string? Name { get; set; }
    /// <summary>Tournament or Ladder — the target kind on save (a ladder template is loaded into the ladder form).</summary>
    public TournamentTemplateKind? Kind { get; set; }
    /// <summary>
    /// When present it replaces the saved settings as a whole; it is not merged into them.
    /// </summary>
    public TournamentTemplateData? Data { get; set; }
}
