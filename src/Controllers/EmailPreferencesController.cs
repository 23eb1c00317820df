using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Configuration;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.Configuration;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Managing the email preferences behind a notification email: one-click unsubscription from what the message is about,
    /// the landing page of an unsubscription link and reading and changing the preferences by token. All endpoints let
    /// anyone through: an unsubscription link is opened from a mail client that has nothing to do with the account, and the
    /// token in it is what proves the right to manage these preferences.
    /// </summary>
    [Route("email")]
    [ApiController]
    [AllowAnonymous]
    public class EmailPreferencesController : AldenoControllerBase
    {
        /// <summary>
        /// The service that owns both the token and the flags: checking the token, changing the flags and reporting the
        /// result.
        /// </summary>
        private readonly IEmailPreferencesService _preferences;

        /// <summary>
        /// Builds the address of the web settings page the unsubscription link redirects to.
        /// </summary>
        private readonly AldenoConfiguration _configuration;

        public EmailPreferencesController(IEmailPreferencesService _preferences, AldenoConfiguration _configuration)
        {
            this._preferences = _preferences;
            this._configuration = _configuration;
        }

        /// <summary>
        /// The one-click part of the RFC 8058 list unsubscription: a POST like the request the mail client sends. Switches
        /// the topic off and answers with the preferences after the change; without a topic the request is refused.
        /// </summary>
        [HttpPost("unsubscribe", Name = "UnsubscribeOneClick")]
        [ProducesResponseType(typeof(EmailPreferencesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        public async Task<IActionResult> UnsubscribeOneClick([FromQuery] string token, [FromQuery] NotificationTopic? topic, CancellationToken cancellationToken = default)
        {
            // The topic is nullable so that a link without a topic, or with one the binder cannot
            // read, still reaches this method and is refused with a 400 rather than a model
            // validation error.
            if (topic is not { } subject)
            {
                return MapError(EmailPreferencesError.BadRequest);
            }

            // Only the one topic is switched off; the other flags are left as they are. Repeating
            // the same request sets the same flag to false again, so a mail client that retries
            // the POST gets the same answer.
            var result = await _preferences.SetByTokenAsync(
                token,
                new Dictionary<NotificationTopic, bool> { [subject] = false },
                cancellationToken);

            return Respond(result);
        }

        /// <summary>
        /// The landing part of the same unsubscription: opening the link changes nothing and redirects to the web settings
        /// page for the token, in the language of the account. A topic that is not known is dropped.
        /// </summary>
        [HttpGet("unsubscribe", Name = "OpenUnsubscribe")]
        [ProducesResponseType(StatusCodes.Status302Found)]
        public async Task<IActionResult> OpenUnsubscribe([FromQuery] string token, [FromQuery] NotificationTopic? topic, CancellationToken cancellationToken = default)
        {
            // Reading the language changes nothing, so opening the link stays a plain GET that a
            // mail scanner can follow without unsubscribing anyone.
            var language = await _preferences.GetLanguageByTokenAsync(token, cancellationToken);
            // Enum.IsDefined drops a number the binder accepted but no member carries, for example
            // topic=999, so it never ends up in the settings address.
            var subject = topic is { } t && Enum.IsDefined(typeof(NotificationTopic), t) ? topic : null;

            // The redirect happens whatever the token turns out to be; checking it is left to the
            // settings page through the preferences endpoints.
            return Redirect(_configuration.EmailSettingsUrl(token, subject, language));
        }

        /// <summary>
        /// The preferences behind an email: read and rewrite them with the token of the notification, without any login. The
        /// language is returned as well so the page of the mail and the web client read in the same language.
        /// </summary>
        [HttpGet("preferences", Name = "GetEmailPreferencesByToken")]
        [ProducesResponseType(typeof(EmailPreferencesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        public async Task<IActionResult> GetEmailPreferencesByToken([FromQuery] string token, CancellationToken cancellationToken = default)
        {
            var preferences = await _preferences.GetByTokenAsync(token, cancellationToken);

            // A null result here means the token resolved to no preferences, which is reported as
            // an invalid token, not as not found.
            return preferences == null
                ? MapError(EmailPreferencesError.InvalidToken)
                : Ok(EmailPreferencesResponse.From(preferences, maskEmail: true));
        }

        /// <summary>
        /// Rewrites only the topics the request carries, with the token from the body instead of a
        /// login; the response is the same as for reading.
        /// </summary>
        [HttpPatch("preferences", Name = "UpdateEmailPreferencesByToken")]
        [ProducesResponseType(typeof(EmailPreferencesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        public async Task<IActionResult> UpdateEmailPreferencesByToken([FromBody] EmailPreferencesByTokenRequest request, CancellationToken cancellationToken = default)
        {
            var result = await _preferences.SetByTokenAsync(request.Token, request.ToChanges(), cancellationToken);

            return Respond(result);
        }

        /// <summary>
        /// Shared by both token endpoints: a set error wins, otherwise the preferences after the
        /// change are returned with the language.
        /// </summary>
        private IActionResult Respond(EmailPreferencesResult result) => result.Error is { } error
            ? MapError(error)
            : Ok(EmailPreferencesResponse.From(result.Preferences, maskEmail: true));
    }
}
