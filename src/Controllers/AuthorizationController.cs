/*
 * Runs the OpenID Connect endpoints on top of a cookie session for the player. Authorize either
 * signs the session's player in to OpenIddict, which then issues the code or tokens, or sends the
 * browser to the web login page. It sets a random state cookie before that redirect. LoginCallback
 * checks that cookie, redeems the login code, opens the cookie session and redirects back into
 * Authorize. Exchange and UserInfo reload the player on every call and rebuild claims from its
 * current data. The auth_time claim is carried from the cookie session into the token principal
 * and through later refreshes.
 */
#pragma warning disable S3358
using ALDENO.API.Auth;
using ALDENO.API.Auth.OpenId;
using ALDENO.API.Configuration;
using ALDENO.API.Idempotency;
using ALDENO.API.Extensions;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using System.Security.Claims;

namespace ALDENO.API.Controllers;

/// <summary>
/// The OpenID Connect server endpoints of <c>/connect/*</c>: authorization (<c>/connect/authorize</c>),
/// authorization code / refresh token exchange (<c>/connect/token</c>) and user information
/// (<c>/connect/userinfo</c>). <c>/connect/token</c> serves only the authorization code and
/// refresh token grants.
/// </summary>
[SkipIdempotency]
public partial class AuthorizationController(
  IPlayerRepository _playerRepository,
  IOpenIdClaimsService _claimsService,
  IAccountService _accountService,
  OpenIddictOptions _oidcOptions,
  TimeProvider _timeProvider,
  ILogger<AuthorizationController> _logger) : AldenoControllerBase
{
  // The anti-forgery companion of the post-login handoff to the web login page. The cookie and
  // the `state` query parameter are compared with a constant-time equality check on the callback.
  private const string LoginStateCookie = "aldeno_oidc_login_state";

  /// <summary>
  /// Signs in the player of the cookie session, or sends the user to the login page when there is
  /// no session or the request demands a new sign-in (<c>prompt</c> <c>login</c> /
  /// <c>select_account</c>, or <c>max_age</c>). With <c>prompt</c> <c>=</c> <c>none</c> that case
  /// ends in <c>login_required</c> instead.
  /// </summary>
  [HttpGet("connect/authorize")]
  [HttpPost("connect/authorize")]
  public async Task<IActionResult> Authorize(CancellationToken cancellationToken)
  {
    // A null request means the action was reached outside OpenIddict's request handling, so it
    // fails with an exception rather than an OIDC error response.
    var request = HttpContext.GetOpenIddictServerRequest()
      ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");

    var idpSession = await HttpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    // Zero stands for no usable session: either cookie authentication failed or the subject could
    // not be read as a player id.
    var currentId = idpSession.Succeeded ? GetUserId(idpSession.Principal) : 0;
    var authTime = currentId > 0
      ? IdpSession.GetAuthTime(idpSession.Principal)
      : null;

    // A missing session and a demand for a fresh sign-in take the same path, so both end at the
    // login page.
    if (currentId <= 0 || RequiresReauthentication(request, authTime))
    {
      // With prompt=none the user may not be shown any page, so the client gets login_required
      // through the OpenIddict error response instead.
      if (request.HasPromptValue(OpenIddictConstants.PromptValues.None))
      {
        return Forbid(
          new AuthenticationProperties(new Dictionary<string, string?>
          {
            [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.LoginRequired,
            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The user is not logged in."
          }),
          [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
      }

      // The resume URL drops max_age and the login directives of prompt, so coming back to this
      // action after sign-in does not send the user to the login page again.
      var returnUrl = BuildResumeUrl(request);
      if (!string.IsNullOrWhiteSpace(_oidcOptions.WebLoginUrl))
      {
        // 32 random bytes encode to 44 Base64 characters with one '=' of padding. After the
        // URL-safe substitutions and the trim, the state is 43 characters long.
        var state = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
          .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        // LoginCallback compares this cookie with the state it receives back in its query.
        Response.Cookies.Append(LoginStateCookie, state, StateCookieOptions());

        var loginParameters = new Dictionary<string, string?>
        {
          ["returnUrl"] = returnUrl,
          ["state"] = state
        };
        // A demanded fresh sign-in forces the login page too, so neither layer reuses an open session.
        if (DemandsFreshSignIn(request))
        {
          loginParameters["prompt"] = "login";
        }

        // LoginCallback reads the returnUrl and state back from its own query string.
        return Redirect(QueryHelpers.AddQueryString(_oidcOptions.WebLoginUrl, loginParameters));
      }

      // When no web login URL is configured, the challenge goes to the cookie scheme's own login
      // handling, with the resume URL as its return target.
      return Challenge(new AuthenticationProperties { RedirectUri = returnUrl }, [CookieAuthenticationDefaults.AuthenticationScheme]);
    }

    // The player is loaded on every request, so an account that was deleted or removed is refused
    // even while its cookie is still valid.
    var player = await _playerRepository.GetPlayerAsync(
      currentId, asTracking: true, includeGroups: false, includeRoles: true, cancellationToken);

    if (player is null || await _accountService.IsAccountRemovedAsync(player.Email, cancellationToken))
    {
      return Forbid(
        new AuthenticationProperties(new Dictionary<string, string?>
        {
          [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.AccessDenied,
          [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription]
            = "The user profile is no longer available."
        }),
        [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
    }

    // Setting the name and role claim types to the OIDC ones lets Identity.Name and IsInRole read
    // the "name" and "role" claims.
    var identity = new ClaimsIdentity(
      TokenValidationParameters.DefaultAuthenticationType,
      OpenIddictConstants.Claims.Name,
      OpenIddictConstants.Claims.Role);

    var scopes = request.GetScopes();
    foreach (var claim in _claimsService.BuildClaims(player, scopes))
    {
      identity.AddClaim(claim);
    }

    if (authTime is not null)
    {
      // Keeping auth_time in the token principal lets Exchange copy it forward on later refreshes.
      identity.AddClaim(IdpSession.CreateAuthTimeClaim(authTime.Value));
    }

    var principal = new ClaimsPrincipal(identity);
    // The granted scopes are exactly the requested ones; no filtering happens here.
    principal.SetScopes(scopes);

    // A sign-in with the OpenIddict scheme is what makes the server issue the authorization code
    // or tokens.
    return SignIn(principal, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
  }

  /// <summary>
  /// The post-login handoff of the separate passwordless login page: it signs the player in with
  /// the cookie and takes the caller back to the authorization flow that started it.
  /// </summary>
  /// <remarks>
  /// The player id travels as a single-use <c>login_code</c> that is redeemed here. The
  /// <c>returnUrl</c> is constrained to local <c>/connect/authorize</c> URLs; the state cookie ties
  /// the flow to the browser that started it.
  /// </remarks>
  [HttpGet("connect/login-callback")]
  public async Task<IActionResult> LoginCallback(
    [FromQuery] string? code,
    [FromQuery] string returnUrl,
    [FromQuery] string? state,
    CancellationToken cancellationToken)
  {
    // Only local URLs that begin with /connect/authorize (ordinal, so case-sensitive) are
    // accepted, so the final LocalRedirect can only resume an authorization request.
    if (!Url.IsLocalUrl(returnUrl)
      || !returnUrl.StartsWith("/connect/authorize", StringComparison.Ordinal))
    {
      _logger.LogWarning(
        "OIDC login callback rejected: returnUrl '{ReturnUrl}' is not a local /connect/authorize URL",
        returnUrl.ForLog());
      return BadRequest();
    }

    // The client id is used only in log messages.
    var clientId = ClientIdOf(returnUrl).ForLog();

    var expectedState = Request.Cookies[LoginStateCookie];
    // The cookie is deleted before the comparison, so each state value can be checked once,
    // whatever the outcome.
    Response.Cookies.Delete(LoginStateCookie, StateCookieOptions());

    // The checks run in order: missing cookie, then missing state, then mismatch. FixedTimeEquals
    // returns false when the byte lengths differ.
    var failure = string.IsNullOrEmpty(expectedState)
        ? "the state cookie is missing (expired, blocked or another browser)"
        : string.IsNullOrEmpty(state)
        ? "the request carries no state"
        : !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
          System.Text.Encoding.UTF8.GetBytes(state),
          System.Text.Encoding.UTF8.GetBytes(expectedState))
        ? "the state does not match the cookie"
        : null;

    if (failure is not null)
    {
      _logger.LogWarning(
        "OIDC login callback for client {ClientId} rejected: {Reason}",
        clientId, failure);

      return BadRequest();
    }

    // An empty code is never redeemed and counts as unknown.
    var playerId = string.IsNullOrEmpty(code)
      ? null
      : await _accountService.RedeemLoginCodeAsync(code, cancellationToken);

    if (playerId is null)
    {
      _logger.LogWarning(
        "OIDC login callback for client {ClientId}: the login code is unknown, expired or already used",
        clientId);

      // Send the user back to the login page; the flow resumes from there.
      if (!string.IsNullOrWhiteSpace(_oidcOptions.WebLoginUrl))
      {
        // The user is sent back to the login page with the same returnUrl.
        return Redirect(QueryHelpers.AddQueryString(
          _oidcOptions.WebLoginUrl, "returnUrl", returnUrl));
      }

      return BadRequest();
    }

    var now = _timeProvider.GetUtcNow();

    // The cookie principal records now as its sign-in time, and Authorize reads that back as
    // authTime for max_age checks.
    await HttpContext.SignInAsync(
      CookieAuthenticationDefaults.AuthenticationScheme,
      IdpSession.CreatePrincipal(playerId.Value, now));

    _logger.LogInformation(
      "OIDC login callback: player {PlayerId} signed in for client {ClientId}",
      playerId, clientId);

    // This redirect re-enters Authorize, which now finds the cookie session.
    return LocalRedirect(returnUrl);
  }

  private static string? ClientIdOf(string returnUrl)
  {
    // Example: "/connect/authorize?client_id=web&scope=openid" gives "web". The result is null
    // when there is no query or no client_id, and repeated values are joined by commas.
    var queryStart = returnUrl.IndexOf('?');
    return queryStart < 0
      || !QueryHelpers.ParseQuery(returnUrl[queryStart..]).TryGetValue("client_id", out var value)
        ? null
        : value.ToString();
  }

  /// <summary>Exchanges a validated authorization code or refresh token for new tokens.</summary>
  [HttpPost("connect/token"), Produces("application/json")]
  public async Task<IActionResult> Exchange(CancellationToken cancellationToken)
  {
    var request = HttpContext.GetOpenIddictServerRequest()
      ?? throw new InvalidOperationException("The OpenID Connect request cannot be retrieved.");

    // Only the code and refresh grants reach this action. Any other grant type fails with an
    // exception.
    if (!request.IsAuthorizationCodeGrantType() && !request.IsRefreshTokenGrantType())
    {
      throw new InvalidOperationException("The specified grant type is not supported.");
    }

    // The OpenIddict scheme returns the principal stored with the validated code or refresh token.
    var result = await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    var principal = result.Principal
      ?? throw new InvalidOperationException("The stored principal cannot be retrieved.");

    // Claims are rebuilt from the current player rather than copied from the stored principal, so
    // changes such as roles take effect on the next exchange.
    var playerId = ResolvePlayerId(principal);
    var player = playerId > 0
      ? await _playerRepository.GetPlayerAsync(
        playerId,
        asTracking: true,
        includeGroups: false,
        includeRoles: true,
        cancellationToken)
      : null;

    if (player is null || await _accountService.IsAccountRemovedAsync(player.Email, cancellationToken))
    {
      return Forbid(
        new AuthenticationProperties(new Dictionary<string, string?>
        {
          [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidGrant,
          [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription]
            = "The user profile is no longer available."
        }),
        [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
    }

    var scopes = principal.GetScopes();

    var identity = new ClaimsIdentity(
      TokenValidationParameters.DefaultAuthenticationType,
      OpenIddictConstants.Claims.Name,
      OpenIddictConstants.Claims.Role);

    foreach (var claim in _claimsService.BuildClaims(player, scopes))
    {
      identity.AddClaim(claim);
    }

    // The original sign-in time is carried across refreshes instead of being reset on each
    // exchange.
    var authTime = IdpSession.GetAuthTime(principal);
    if (authTime.HasValue)
    {
      identity.AddClaim(IdpSession.CreateAuthTimeClaim(authTime.Value));
    }

    var newPrincipal = new ClaimsPrincipal(identity);
    newPrincipal.SetScopes(scopes);

    return SignIn(newPrincipal, OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
  }

  /// <summary>Returns claims about the authenticated user (the subject is the player's id).</summary>
  [Authorize(AuthenticationSchemes = OpenIddictServerAspNetCoreDefaults.AuthenticationScheme)]
  [HttpGet("connect/userinfo"), HttpPost("connect/userinfo"), Produces("application/json")]
  public async Task<IActionResult> UserInfo(CancellationToken cancellationToken)
  {
    // User here is the principal of the validated access token.
    var playerId = ResolvePlayerId(User);
    var player = playerId > 0
      ? await _playerRepository.GetPlayerAsync(
        playerId,
        asTracking: true,
        includeGroups: false,
        includeRoles: true,
        cancellationToken)
      : null;

    if (player is null || await _accountService.IsAccountRemovedAsync(player.Email, cancellationToken))
    {
      return Challenge(
        new AuthenticationProperties(new Dictionary<string, string?>
        {
          [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.InvalidToken,
          [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription]
            = "The user profile is no longer available."
        }),
        [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
    }

    var scopes = User.GetScopes();

    // The subject is always the player's id. The loop below skips any sub from BuildClaims, and a
    // later claim of the same type overwrites an earlier one.
    var claims = new Dictionary<string, object>
    {
      [OpenIddictConstants.Claims.Subject] = player.Id.ToString(),
    };

    foreach (var claim in _claimsService.BuildClaims(player, scopes))
    {
      if (claim.Type != OpenIddictConstants.Claims.Subject)
      {
        claims[claim.Type] = claim.Value;
      }
    }

    return Ok(claims);
  }

  /// <summary>Signs the user out and ends the OpenID Connect session.</summary>
  [HttpGet("connect/logout"), HttpPost("connect/logout")]
  public async Task<IActionResult> LogOut()
  {
    // The local cookie session is ended first, then OpenIddict completes the end-session response.
    await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

    return SignOut(
      new AuthenticationProperties { RedirectUri = "/" },
      [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
  }

  private static int ResolvePlayerId(ClaimsPrincipal principal)
  {
    var sub = principal.FindFirst(OpenIddictConstants.Claims.Subject)?.Value;
    // Callers treat 0 (a missing or non-numeric subject) as "no player".
    return int.TryParse(sub, out var id) ? id : 0;
  }

  private bool RequiresReauthentication(OpenIddictRequest request, DateTimeOffset? authTime)
  {
    // prompt=login or select_account always forces a new sign-in.
    if (request.HasPromptValue(OpenIddictConstants.PromptValues.Login) ||
        request.HasPromptValue(OpenIddictConstants.PromptValues.SelectAccount))
    {
      return true;
    }

    if (request.MaxAge is { } raw)
    {
      // A max_age of zero or less, or an unknown sign-in time, forces re-authentication. Example:
      // max_age=300 with a sign-in 400 seconds ago gives 400 > 300, which is true.
      return raw <= 0 || authTime is null ||
        (_timeProvider.GetUtcNow() - authTime.Value).TotalSeconds > raw;
    }

    return false;
  }

  private string BuildResumeUrl(OpenIddictRequest request)
  {
    // Parameters come from the form for POST requests and from the query otherwise. prompt and
    // max_age are removed because they would trigger re-authentication again.
    var parameters = (Request.HasFormContentType
        ? (IEnumerable<KeyValuePair<string, StringValues>>)Request.Form
        : Request.Query)
      .Where(parameter => parameter.Key is not (OpenIddictConstants.Parameters.Prompt or OpenIddictConstants.Parameters.MaxAge))
      .ToList();

    // Keep the other prompt values (e.g. "none") — only the login directives are consumed above.
    var prompt = string.Join(' ', request.GetPromptValues().Where(static value =>
      value is not (OpenIddictConstants.PromptValues.Login or OpenIddictConstants.PromptValues.SelectAccount)));
    // Example: prompt "login consent" leaves "consent", which is added back. An empty result adds
    // no prompt at all.
    if (prompt.Length > 0)
    {
      parameters.Add(new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>(
        OpenIddictConstants.Parameters.Prompt, prompt));
    }

    // The original parameters are rebuilt as a query string, so a form POST resumes as a GET.
    return Request.PathBase + Request.Path + QueryString.Create(parameters);
  }

  /// <summary>
  /// Append and Delete share these options, because the deletion has to use the same path to match
  /// the cookie. Lax still sends the cookie on the top-level navigation back from the login page.
  /// </summary>
  private static CookieOptions StateCookieOptions() => new()
  {
    HttpOnly = true,
    Secure = true,
    SameSite = SameSiteMode.Lax,
    Path = "/connect",
    MaxAge = TimeSpan.FromMinutes(10)
  };
}
#pragma warning restore S3358
