/*
 * Exposes the account HTTP endpoints for password, refresh-token, Telegram-token and Google
 * sign-in, each of which hands off to IAccountService for an AuthenticateResponse. A null result,
 * or an AccountRemovedException, becomes an ErrorResponse built through Error with a fixed
 * ErrorCode and status. The Google flow spans two requests: GoogleLogin challenges the "Google"
 * scheme with a callback to GoogleResponse that carries the caller's redirectUri. GoogleResponse
 * then signs the user in or creates them, stores the avatar, and either returns the response as
 * JSON or redirects to a URL whose fragment carries the tokens. Both redirect builders pass the
 * target through ResolveRedirectUri, which keeps only local URLs or URLs in the configured mobile
 * app scheme.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.WebUtilities;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Security.Claims;
using ALDENO.API.Auth;
using ALDENO.API.Configuration;
using ALDENO.API.Models;
using ALDENO.API.Models.Requests;
using ALDENO.Exceptions;
using ALDENO.Services.Abstractions;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class AccountController : AldenoControllerBase
    {
        private readonly ILogger<AccountController> logger;
        private readonly IAccountService accountService;
        /// <summary>
        /// Only MobileAppScheme is read here, both to build the default redirect target and to
        /// accept redirect URIs in the app's own scheme.
        /// </summary>
        private readonly AppSettings appSettings;
        /// <summary>
        /// Used only by AuthenticateSSO.
        /// </summary>
        private readonly ITokenManager tokenManager;
        private readonly IImageStore imageStore;

        public AccountController(ILogger<AccountController> _logger, IAccountService _accountService, AppSettings _appSettings, ITokenManager _tokenManager, IImageStore _imageStore)
        {
            logger = _logger;
            accountService = _accountService;
            appSettings = _appSettings;
            tokenManager = _tokenManager;
            imageStore = _imageStore;
        }

        /// <summary>
        /// Authenticates a user and returns a JWT token.
        /// </summary>
        /// <param name="request">The authentication request containing the user's email and password.</param>
        /// <returns>A tokenized model with the user's JWT token if authentication is successful; otherwise, an error response.</returns>
        [AllowAnonymous]
        [HttpPost("authenticate")]
        [ProducesResponseType(200)] // Successful response
        [ProducesResponseType(400)] // Bad request response
        [ProducesResponseType(403)] // Forbidden response
        [ProducesErrorResponseType(typeof(ErrorResponse))] // Error response for HTTP client error
        public async Task<ActionResult<Models.Responses.AuthenticateResponse>> Authenticate([FromBody] AuthenticateRequest request,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var result = await accountService.AuthenticateAsync(request, cancellationToken);
                // A null result from the service means the credentials did not authenticate, and
                // it is answered with 400 AuthenticationFailed rather than 401.
                if (result == null)
                {
                    logger.LogWarning("Unable to authenticate '{Email}'", request.Email);
                    return Error(ErrorCode.AuthenticationFailed, $"Unable to authenticate '{request.Email}'.", StatusCodes.Status400BadRequest);
                }

                return Ok(result);
            }
            catch (AccountRemovedException)
            {
                logger.LogWarning("Authentication failed: account for '{Email}' has been removed", request.Email);
                return Error(ErrorCode.AccountRemoved, "Your account has been deleted and cannot be used for authentication.", StatusCodes.Status403Forbidden);
            }
        }
        
        /// <summary>
        /// Refresh an access token by providing a valid refresh token.
        /// </summary>
        /// <param name="refreshToken">The refresh token.</param>
        /// <param name="cancellationToken">Request cancellation token</param>
        /// <returns>A new access token.</returns>
        [AllowAnonymous]
        [HttpPost("refresh-token")]
        [ProducesResponseType(200)] // Successful response
        [ProducesResponseType(401)] // Unauthorized response
        [ProducesResponseType(403)] // Forbidden response
        [ProducesErrorResponseType(typeof(ErrorResponse))] // Error response for HTTP client error
        public async Task<ActionResult<Models.Responses.AuthenticateResponse>> RefreshToken([Required] string refreshToken,
            Version? version = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var response = await accountService.RefreshTokenAsync(refreshToken, cancellationToken);

                if (response == null)
                {
                    // A null result covers both unknown and expired refresh tokens, and both get
                    // the same 401 InvalidToken.
                    return Error(ErrorCode.InvalidToken, "The provided refresh token is invalid or expired.", StatusCodes.Status401Unauthorized);
                }

                // Update the client version if needed
                if (version != null && response.Profile.Version != version)
                {
                    // The version is stored only when the client supplies one and it differs from
                    // the profile's, compared by value. The response copy is set too, so the
                    // client sees what was just stored: stored 1.2 with query 1.3 writes 1.3 and
                    // returns 1.3.
                    await accountService.UpdateVersionInformationAsync(response.PlayerId, version, cancellationToken);
                    response.Profile.Version = version;
                }
                return Ok(response);
            }
            catch (AccountRemovedException)
            {
                // Only the refresh token is known at this point, so no email is logged.
                logger.LogWarning("Refresh token failed: account has been removed");
                return Error(ErrorCode.AccountRemoved, "Your account has been deleted and cannot be used for authentication.", StatusCodes.Status403Forbidden);
            }
        }

        [Authorize]
        [HttpPost("revoke-token")]
        [ProducesResponseType(200)] // Successful response
        [ProducesResponseType(404)] // Not Found response
        [ProducesErrorResponseType(typeof(ErrorResponse))] // Error response for HTTP client error
        public async Task<ActionResult<string>> RevokeToken([Required] string token, CancellationToken cancellationToken = default)
        {
            var result = await accountService.RevokeTokenAsync(token, cancellationToken);

            // A false result from the service means the token was not found, and it yields 404
            // TokenNotFound.
            if (!result)
            {
                return Error(ErrorCode.TokenNotFound, "Token not found", StatusCodes.Status404NotFound);
            }
            return Ok("Token revoked");
        }

        [HttpDelete("request-remove", Name = "RequestAccountRemoval")]
        [ProducesResponseType(200)] // Successful response
        [ProducesResponseType(401)] // Unauthorized response
        [ProducesErrorResponseType(typeof(ErrorResponse))] // Error response for HTTP client error
        public async Task<ActionResult<AccountRemovalStatus>> RequestAccountRemoval(string reason, CancellationToken cancellationToken)
        {
            // The caller's email comes from the base controller. Without it there is no account to
            // act on, so the request gets 401.
            var email = GetEmail();
            if (email == null)
            {
                return Error(ErrorCode.MissingEmail, "The authentication did not return an email address.", StatusCodes.Status401Unauthorized);
            }

            // The service's AccountRemovalStatus converts implicitly into the ActionResult and is
            // sent as 200.
            return await accountService.RequestRemovalAsync(email, reason, cancellationToken);
        }
        
        [AllowAnonymous]
        [HttpGet("Google")]
        public IActionResult GoogleLogin([FromQuery] string? redirectUri = null)
        {
            // The callback URL resolves to GoogleResponse in this controller. When it is null, no
            // redirectUri is appended and the challenge carries a null RedirectUri.
            var callbackUrl = Url.Action("GoogleResponse");
            if (callbackUrl != null && !string.IsNullOrEmpty(redirectUri))
            {
                callbackUrl = QueryHelpers.AddQueryString(callbackUrl, "redirectUri", redirectUri);
            }

            // After the Google handler finishes the remote sign-in at its callback path, it sends
            // the browser to this RedirectUri, which is GoogleResponse with the original
            // redirectUri in its query.
            var authenticationProperties = new AuthenticationProperties { RedirectUri = callbackUrl };
            return Challenge(authenticationProperties, "Google");
        }

        [HttpGet("Google/response")]
        [Authorize(AuthenticationSchemes = "Google")]
        [ExternalSignInFailure("Google")]
        [ProducesResponseType(200)] // Successful response
        [ProducesResponseType(typeof(string), 302)] // Redirect response
        [ProducesResponseType(401)] // Unauthorized response
        [ProducesResponseType(403)] // Forbidden response
        [ProducesErrorResponseType(typeof(ErrorResponse))] // Error response for HTTP client error
        public IActionResult GoogleResponse([FromQuery] string? redirectUri = null, bool showData = false)
        {
            // The name claim may be missing, and a null fullName is passed on to the service as
            // is.
            var email = User.FindFirst(ClaimTypes.Email)?.Value;
            var fullName = User.FindFirst(ClaimTypes.Name)?.Value;

            if (email == null)
            {
                // showData picks the reply form: a JSON error for callers that want data,
                // otherwise a redirect to the client with an error-only fragment.
                return showData
                    ? Error(ErrorCode.MissingEmail, "Google authentication did not return an email address.", StatusCodes.Status401Unauthorized)
                    : Redirect(CreateFailedAuthRedirectUrl(ErrorCode.MissingEmail, redirectUri));
            }

            try
            {
                // The calls block until both finish, so the avatar is stored before the redirect
                // is sent. UploadAvatarAsync catches its own failures, so a failed image download
                // does not fail the sign-in. The "picture" claim is the one added when the Google
                // ticket is created.
                Models.Responses.AuthenticateResponse response = accountService.AuthenticateOrCreateAsync(email, fullName).GetAwaiter().GetResult();
                Task.Run(async () => await UploadAvatarAsync(User.FindFirst("picture")?.Value, response.PlayerId)).Wait();
                string redirectUrl = CreateAuthRedirectUrl(response, redirectUri);
                return showData ? Ok(response) : Redirect(redirectUrl);
            }
            catch (AccountRemovedException)
            {
                logger.LogWarning("Google authentication failed: account for '{Email}' has been removed", email);
                return showData
                    ? Error(ErrorCode.AccountRemoved, "Your account has been deleted and cannot be used for authentication.", StatusCodes.Status403Forbidden)
                    : Redirect(CreateFailedAuthRedirectUrl(ErrorCode.AccountRemoved, redirectUri));
            }
        }

        private async Task UploadAvatarAsync(string? avatarUrl, int playerId)
        {
            // With no picture URL there is nothing to store.
            if (string.IsNullOrEmpty(avatarUrl))
            {
                return;
            }

            try
            {
                await imageStore.SetAvatarImageAsync(playerId, avatarUrl);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the error goes no further.
                logger.LogError("Unable to download avatar '{url}' for player {id}: {error}", avatarUrl, playerId, e.Message);
            }
        }

        /// <summary>
        /// Check Telegram access token
        /// </summary>
        [AllowAnonymous]
        [HttpPost("Telegram", Name = "CheckTelegramToken")]
        [ProducesResponseType(200)] // Successful response with data
        [ProducesResponseType(204)] // No content response
        [ProducesResponseType(403)] // Forbidden response
        [ProducesErrorResponseType(typeof(ErrorResponse))] // Error response for HTTP client error
        public async Task<ActionResult<Models.Responses.AuthenticateResponse>> CheckTelegramToken([Required] Guid token, CancellationToken cancellationToken = default)
        {
            try
            {
                var result = await accountService.AuthenticateByTelegramTokenAsync(token, cancellationToken);
                if (result == null)
                {
                    // No account for the token is answered with an empty 204, not an error.
                    return NoContent();
                }

                // The response converts implicitly into a 200 result.
                return result;
            }
            catch (AccountRemovedException ex)
            {
                // Here the exception supplies the email, because the request itself carries only
                // the token.
                logger.LogWarning("Authentication failed: account for '{Email}' has been removed", ex.Email);
                return Error(ErrorCode.AccountRemoved, "Your account has been deleted and cannot be used for authentication.", StatusCodes.Status403Forbidden);
            }
        }

        [Obsolete("Old reserved way to authenticate")]
        [HttpGet("SSO/{scheme}")]
        public async Task AuthenticateSSO([FromRoute] string scheme, CancellationToken cancellationToken = default)
        {
            // The redirect is written only when GoogleAuthenticateAsync returns a result.
            // Otherwise the method ends without setting a response.
            var authResult = await tokenManager.GoogleAuthenticateAsync(Request);
            if (authResult != null)
            {
                var response = await accountService.AuthenticateOrCreateAsync(authResult["email"], authResult["name"], cancellationToken);

                // A null redirectUri falls back to the mobile app's default auth URI.
                var redirectUrl = CreateAuthRedirectUrl(response, null);
                Response.Redirect(redirectUrl);
            }
        }

        private string CreateAuthRedirectUrl(Models.Responses.AuthenticateResponse response, string? redirectUri)
        {
            redirectUri = ResolveRedirectUri(redirectUri);

            // Values go into a URL fragment rather than a query, so browsers do not send them to
            // the target server.
            Dictionary<string, string> queryString = new Dictionary<string, string>
            {
                { nameof(response.PlayerId), response.PlayerId.ToString() },
                { "Name", response.Profile.Name },
                { "Email", response.Profile.Email },
                { "Token", response.JwtToken },
                { "RefreshToken", response.RefreshToken }
            };
            return $"{redirectUri}#" +
                string.Join("&", queryString
                .Where(kvp => !string.IsNullOrEmpty(kvp.Value) && kvp.Value != "-1")
                .Select(kvp => WebUtility.UrlEncode(kvp.Key) + "=" + WebUtility.UrlEncode(kvp.Value)));
        }

        private string CreateFailedAuthRedirectUrl(ErrorCode errorCode, string? redirectUri)
        {
            redirectUri = ResolveRedirectUri(redirectUri);

            return $"{redirectUri}#ErrorCode={(int)errorCode}&PlayerId=&Name=&Email=&Token=&RefreshToken=";
        }

        private string ResolveRedirectUri(string? redirectUri)
        {
            var defaultUri = $"{appSettings.MobileAppScheme}://auth";
            if (redirectUri == null)
            {
                return defaultUri;
            }

            // IsLocalUrl accepts paths such as "/done" or "~/done" but rejects "//host" and
            // "/\host", so the redirect stays on this site.
            if (Url.IsLocalUrl(redirectUri))
            {
                return redirectUri;
            }

            if (Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri)
                && string.Equals(uri.Scheme, appSettings.MobileAppScheme, StringComparison.OrdinalIgnoreCase))
            {
                return redirectUri;
            }

            return defaultUri;
        }
        
        [HttpPatch("version/{version}", Name = "UpdateVersion")]
        public async Task UpdateVersion(Version version, CancellationToken cancellationToken = default)
        {
            // The player id is the authenticated caller's own, so a client can change only its own
            // version record.
            var playerId = GetUserId();
            await accountService.UpdateVersionInformationAsync(playerId, version, cancellationToken);
        }
        
        [HttpPatch("location", Name = "UpdateLocation")]
        public async Task UpdateLocation(GeoPoint geoPoint, CancellationToken cancellationToken = default)
        {
            var playerId = GetUserId();
            // The API's GeoPoint is converted to an NTS point before it reaches the service.
            await accountService.UpdateLocationAsync(playerId, geoPoint.ToNtsPoint(), cancellationToken);
        }
    }
}
