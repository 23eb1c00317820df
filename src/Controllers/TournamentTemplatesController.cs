/*
 * Serves the signed-in user's saved tournament templates over HTTP: listing, creating, updating,
 * deleting and marking one as used. Each action reads the caller's id with GetUserId and passes it
 * to ITournamentTemplateService along with the request values. The service returns either a result
 * or a TournamentTemplateError, never an exception the controller handles. MapError turns that
 * error into a status code and ErrorResponse body. The injected service is the only state, and no
 * action depends on another having run first.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ALDENO.API.Models.Tournaments;
using ALDENO.Tournaments.Templates;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers;

/// <summary>
/// Operator-saved tournament configurations — the user's own "tournament types".
/// </summary>
[ApiController]
[Authorize]
public class TournamentTemplatesController : AldenoControllerBase
{
    /// <summary>
    /// Holds every rule about templates (visibility, ownership, name length, the per-user cap);
    /// this controller only forwards calls and maps the outcome.
    /// </summary>
    private readonly ITournamentTemplateService _templateService;

    public TournamentTemplatesController(ITournamentTemplateService _templateService)
    {
        this._templateService = _templateService;
    }

    /// <summary>
    /// The templates visible to the user.
    /// </summary>
    [HttpGet("me/tournament-templates", Name = nameof(GetMyTournamentTemplates))]
    [ProducesResponseType(typeof(List<TournamentTemplateResponse>), StatusCodes.Status200OK)]
    public async Task<ActionResult<List<TournamentTemplateResponse>>> GetMyTournamentTemplates(
        CancellationToken cancellationToken = default)
    {
        var playerId = GetUserId();
        // Visibility is decided by the service from the player id alone; an empty result still
        // yields 200 with an empty list.
        var templates = await _templateService.GetVisibleTemplatesAsync(playerId, cancellationToken);
        // Each template is projected to its response shape; the list keeps the order the service
        // returned.
        return Ok(templates.Select(TournamentTemplateResponse.From).ToList());
    }

    /// <summary>
    /// Save a new tournament template.
    /// </summary>
    [HttpPost("tournament-templates", Name = nameof(CreateTournamentTemplate))]
    [ProducesResponseType(typeof(TournamentTemplateResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<TournamentTemplateResponse>> CreateTournamentTemplate(
        CreateTournamentTemplateRequest request,
        CancellationToken cancellationToken = default)
    {
        // The service returns a (value, error) pair; the `created!` below relies on the value
        // being set whenever the error is null.
        var (created, error) = await _templateService.CreateTemplateAsync(
            GetUserId(), request.Name, request.Scope, request.VenueId, request.Kind, request.Data, cancellationToken);
        return error == null
            ? Ok(TournamentTemplateResponse.From(created!))
            : MapError(error.Value);
    }

    /// <summary>
    /// Rename a template or change its configuration.
    /// </summary>
    [HttpPatch("tournament-templates/{templateId}", Name = nameof(UpdateTournamentTemplate))]
    [ProducesResponseType(typeof(TournamentTemplateResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<TournamentTemplateResponse>> UpdateTournamentTemplate(
        int templateId,
        UpdateTournamentTemplateRequest request,
        CancellationToken cancellationToken = default)
    {
        // Only Name, Kind and Data are passed on, so this endpoint cannot move a template to
        // another scope or venue.
        var (updated, error) = await _templateService.UpdateTemplateAsync(
            GetUserId(), templateId, request.Name, request.Kind, request.Data, cancellationToken);
        return error == null
            ? Ok(TournamentTemplateResponse.From(updated!))
            : MapError(error.Value);
    }

    /// <summary>
    /// Delete one of your templates.
    /// </summary>
    [HttpDelete("tournament-templates/{templateId}", Name = nameof(DeleteTournamentTemplate))]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<IActionResult> DeleteTournamentTemplate(
        int templateId,
        CancellationToken cancellationToken = default)
    {
        // Delete and use return just a nullable error; success yields 204 with no body.
        var error = await _templateService.DeleteTemplateAsync(GetUserId(), templateId, cancellationToken);
        return error == null ? NoContent() : MapError(error.Value);
    }

    /// <summary>
    /// Mark a template as just used.
    /// </summary>
    [HttpPost("tournament-templates/{templateId}/use", Name = nameof(UseTournamentTemplate))]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<IActionResult> UseTournamentTemplate(
        int templateId,
        CancellationToken cancellationToken = default)
    {
        // Another template action, checked against the caller's id; unknown or inaccessible ids
        // come back as an error and map to a status code.
        var error = await _templateService.UseTemplateAsync(GetUserId(), templateId, cancellationToken);
        return error == null ? NoContent() : MapError(error.Value);
    }

    /// <summary>
    /// Any enum value not listed falls to the default arm and returns 500. The limits quoted in the
    /// messages (2–100 characters, 50 templates) are literal text here and must be kept in step
    /// with whatever enforces them.
    /// </summary>
    private ObjectResult MapError(TournamentTemplateError error) => error switch
    {
        TournamentTemplateError.NotFound => Error(ErrorCode.TournamentTemplateNotFound, "Template not found.", 404),
        TournamentTemplateError.VenueNotFound => Error(ErrorCode.VenueNotFound, "Venue not found.", 404),
        TournamentTemplateError.Forbidden => Error(ErrorCode.VenueAccessDenied, "Only the venue's owner or a representative keeps its templates.", 403),
        TournamentTemplateError.InvalidName => Error(ErrorCode.InvalidInput, "The template name must be 2–100 characters.", 400),
        TournamentTemplateError.LimitReached => Error(ErrorCode.TournamentTemplateLimitReached, "At most 50 templates.", 409),
        _ => Error(ErrorCode.Unknown, "Unexpected template error.", 500),
    };
}
