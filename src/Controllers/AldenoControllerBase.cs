/*
 * Gives API controllers shared helpers that read the caller's claims (admin role, player id,
 * e-mail) and build error responses. Each claim reader falls back to the request's User when no
 * principal is passed. Error goes through ErrorResult, which wraps an ErrorResponse body in an
 * ObjectResult whose status code matches the body's Status. ErrorResult uses the error code's
 * display name as the title when none is given. The MapError overloads turn e-mail preference and
 * venue service errors into such responses.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi;
using System.Security.Claims;
using ALDENO.Services.Abstractions;
using ALDENO.API.Models.Venues;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;
using ALDENO.Venues;

namespace ALDENO.API.Controllers;

public abstract class AldenoControllerBase : ControllerBase
{
    internal bool IsAdmin(ClaimsPrincipal? user = null)
    {
        user ??= User;
        return user.IsInRole("Admin");
    }

    /// <summary>
    /// The role is matched by the enum member's name, so a Role member must be spelled exactly as
    /// the role claim value.
    /// </summary>
    internal bool IsInRole(Role role) => User.IsInRole(role.ToString());

    internal int GetUserId(ClaimsPrincipal? user = null)
    {
        user ??= User;
        // Convert.ToInt32 of a null string gives 0, so a caller without a PlayerId claim reads as
        // player 0; a non-numeric claim value throws FormatException.
        return Convert.ToInt32(user.FindFirst("PlayerId")?.Value);
    }

    /// <summary>The caller's venue rights from their roles: Admin, or SupportAdmin as the venue moderator.</summary>
    internal VenueGlobalRole GetVenueGlobalRole() =>
        IsAdmin() ? VenueGlobalRole.Admin : User.IsInRole(nameof(Role.SupportAdmin)) ? VenueGlobalRole.Moderator : VenueGlobalRole.None;

    internal string? GetEmail(ClaimsPrincipal? user = null)
    {
        user ??= User;
        return user.FindFirst(ClaimTypes.Email)?.Value;
    }

    /// <summary>
    /// Being virtual, an override in a derived controller also changes the responses built by both
    /// MapError overloads.
    /// </summary>
    internal virtual ObjectResult Error(ErrorCode errorCode, string detail, int status = StatusCodes.Status400BadRequest, string? title = null)
        => ErrorResult(errorCode, detail, status, title);

    /// <summary>The e-mail preference errors as API errors: no preferences of the player give 404, the others 400.</summary>
    internal ObjectResult MapError(EmailPreferencesError error) => error switch
    {
        EmailPreferencesError.NotFound => Error(ErrorCode.PlayerNotFound, "No e-mail preferences", StatusCodes.Status404NotFound),
        EmailPreferencesError.InvalidToken => Error(ErrorCode.InvalidToken, "The link is not valid"),
        EmailPreferencesError.BadRequest => Error(ErrorCode.BadRequest, "Name a known topic"),
        EmailPreferencesError.EmailNotVerified => Error(ErrorCode.BadRequest, "Confirm the e-mail address before switching topics on"),
        EmailPreferencesError.TopicLocked => Error(ErrorCode.BadRequest, "This topic cannot be switched off"),
        _ => Error(ErrorCode.BadRequest, error.ToString()),
    };
    /// <summary>The error response of a venue service error.</summary>
    internal ObjectResult MapError(VenueServiceError error)
    {
        // VenueErrorMap supplies the error code, message and HTTP status together as one tuple.
        var (code, message, status) = VenueErrorMap.Map(error);
        return Error(code, message, status);
    }

    internal static ObjectResult ErrorResult(ErrorCode errorCode, string detail, int status, string? title)
    {
        title ??= errorCode.GetDisplayName();
        return new ObjectResult(new ErrorResponse 
        { 
            Title = title,
            Status = status,
            Detail = detail,
            ErrorCode = errorCode
        })
        {
            StatusCode = status
        };
    }
}
