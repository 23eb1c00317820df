using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.API.Auth;
using ALDENO.API.Models.Requests;
using ALDENO.API.Models.Responses;
using ALDENO.API.Services;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Requests for a language the program does not offer yet. Public: it works for a visitor as well, and a signed-in
    /// player's request carries their ID and e-mail.
    /// </summary>
    [Route("languages")]
    [ApiController]
    [AllowAnonymous]
    public class LanguagesController : AldenoControllerBase
    {
        /// <summary>Records and mails the request.</summary>
        private readonly ILanguageRequestService _languageRequests;

        public LanguagesController(ILanguageRequestService _languageRequests)
        {
            this._languageRequests = _languageRequests;
        }

        /// <summary>
        /// Hands the request to the service together with the player, their e-mail and the client app and version it was
        /// sent from, and answers 204.
        /// </summary>
        [HttpPost("requests", Name = "RequestLanguage")]
        [EnableRateLimiting("language-requests")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status429TooManyRequests)]
        [ProducesErrorResponseType(typeof(ErrorResponse))]
        public async Task<IActionResult> RequestLanguage(NewLanguageRequest request, CancellationToken cancellationToken = default)
        {
            // The app and its version are read from the request headers the client sends.
            var client = ClientDescriptor.FromRequest(Request, HttpContext.Connection.RemoteIpAddress?.ToString());
            // OfType<string> drops a missing app or version, so the join never leaves a stray
            // space. With neither, device is empty.
            var device = string.Join(' ', new[] { client.App?.ToString(), client.AppVersion }.OfType<string>());

            // GetUserId and GetEmail are passed as the caller has them; for a visitor they carry
            // no account.
            await _languageRequests.SubmitAsync(request, GetUserId(), GetEmail(), device, cancellationToken);

            return NoContent();
        }
    }
}
