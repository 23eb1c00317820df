using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Configuration;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Abstractions;
using ALDENO.API.Auth;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// The signed-in player's email preferences, the verification of their address and the badges on the navigation bar.
    /// </summary>
    [Route("me")]
    [ApiController]
    [Authorize]
    public class MeController : AldenoControllerBase
    {
        /// <summary>
        /// The counts behind the badges of the navigation menu.
        /// </summary>
        private readonly INavBadgesRepository _badgesRepository;

        /// <summary>
        /// Whether the geo chat has news, for the badge on the navigation menu.
        /// </summary>
        private readonly IGeoChatService _geoChat;

        /// <summary>
        /// The player's email preferences.
        /// </summary>
        private readonly IEmailPreferencesService _emailPreferences;

        /// <summary>
        /// The account service, to send the address verification.
        /// </summary>
        private readonly IAccountService _accountService;

        /// <summary>
        /// For the URL the confirmation link points to.
        /// </summary>
        private readonly AppSettings _appSettings;

        public MeController(INavBadgesRepository _badgesRepository, IGeoChatService _geoChat, IEmailPreferencesService _emailPreferences, IAccountService _accountService, AppSettings _appSettings)
        {
            this._badgesRepository = _badgesRepository;
            this._geoChat = _geoChat;
            this._emailPreferences = _emailPreferences;
            this._accountService = _accountService;
            this._appSettings = _appSettings;
        }

        /// <summary>
        /// The email preferences on the settings page; 404 when the player has none.
        /// </summary>
        [HttpGet("email-preferences", Name = "GetMyEmailPreferences")]
        [ProducesResponseType(typeof(EmailPreferencesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> GetMyEmailPreferences(CancellationToken cancellationToken = default)
        {
            var preferences = await _emailPreferences.GetAsync(GetUserId(), cancellationToken);

            // Null means the player has no preferences record at all, which is reported as 404
            // instead of empty flags.
            return preferences == null
                ? MapError(EmailPreferencesError.NotFound)
                : Ok(EmailPreferencesResponse.From(preferences, false));
        }

        /// <summary>
        /// Changes only the topics present in the request. Unlike the token endpoints, the response
        /// leaves the language out.
        /// </summary>
        [HttpPatch("email-preferences", Name = "UpdateMyEmailPreferences")]
        [ProducesResponseType(typeof(EmailPreferencesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        public async Task<IActionResult> UpdateMyEmailPreferences([FromBody] EmailPreferencesRequest request, CancellationToken cancellationToken = default)
        {
            var result = await _emailPreferences.SetAsync(GetUserId(), request.ToChanges(), cancellationToken);

            return result.Error is { } error
                ? MapError(error)
                : Ok(EmailPreferencesResponse.From(result.Preferences, false));
        }

        /// <summary>
        /// Sends (again) the link that marks the address on the player as real. Answers 204 whatever happens with the mail
        /// itself, also for an account without an address: the page it is sent from always says "sent", so whether an address
        /// is on the account is not disclosed to anyone.
        /// </summary>
        [HttpPost("email/verification", Name = "SendMyEmailVerification")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        public async Task<IActionResult> SendMyEmailVerification(CancellationToken cancellationToken = default)
        {
            // The link is built from the token the service makes. The null argument is passed
            // through to the service as it stands.
            await _accountService.SendEmailVerificationAsync(
                GetUserId(),
                token => _appSettings.ConfirmEmailChangeUrl(token),
                null,
                cancellationToken);

            return NoContent();
        }

        /// <summary>
        /// The badges the navigation menu shows, together with whether the geo chat has news for the player.
        /// </summary>
        [HttpGet("badges", Name = "GetBadges")]
        [EnableRateLimiting("badges")]
        [ProducesResponseType(typeof(NavBadgesResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status429TooManyRequests)]
        public async Task<NavBadgesResponse> GetBadges(CancellationToken cancellationToken = default)
        {
            var userId = GetUserId();
            // The roles are passed so the repository can add the counts that only admins or
            // support admins see.
            var badges = await _badgesRepository.GetBadgesAsync(userId, IsInRole(Role.Admin), IsInRole(Role.SupportAdmin), cancellationToken);
            // The geo chat check runs after the badges, one after the other; the two reads are
            // independent.
            var geoNews = await _geoChat.HasNewMessagesAsync(userId, cancellationToken);

            return NavBadgesResponse.From(badges, geoNews);
        }
    }
}
