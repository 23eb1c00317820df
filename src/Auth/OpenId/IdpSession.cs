/*
 * Builds cookie-scheme principals that carry a PlayerId claim and an auth_time claim in whole Unix
 * seconds, and reads that time back; CreatePrincipal goes through CreateAuthTimeClaim, so the
 * written and parsed formats stay the same.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using OpenIddict.Abstractions;
using static OpenIddict.Abstractions.OpenIddictConstants;

namespace ALDENO.API.Auth.OpenId;

/// <summary>
/// The IdP's cookie session principal: the player id plus the time the session was
/// established (auth_time), which is also issued in identity tokens.
/// </summary>
internal static class IdpSession
{
    public static ClaimsPrincipal CreatePrincipal(int playerId, DateTimeOffset authenticatedAt, params IEnumerable<Claim> extraClaims)
    {
        var identity = new ClaimsIdentity(CookieAuthenticationDefaults.AuthenticationScheme);
        identity.AddClaim(new Claim("PlayerId", playerId.ToString(CultureInfo.InvariantCulture)));
        identity.AddClaim(CreateAuthTimeClaim(authenticatedAt));
        identity.AddClaims(extraClaims);
        return new ClaimsPrincipal(identity);
    }

    /// <summary>
    /// A null principal, a missing claim or a value with a sign, spaces or non-digits gives null
    /// under NumberStyles.None; sub-second precision is lost, e.g. 12:00:00.900 comes back as
    /// 12:00:00.
    /// </summary>
    public static DateTimeOffset? GetAuthTime(ClaimsPrincipal principal) =>
        long.TryParse(principal?.FindFirst("auth_time")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;

    public static Claim CreateAuthTimeClaim(DateTimeOffset authenticatedAt)
    {
        // Invariant culture keeps the value plain digits whatever the server locale.
        var claim = new Claim("auth_time", authenticatedAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture), ClaimValueTypes.Integer64);
        claim.SetDestinations(Destinations.IdentityToken);
        return claim;
    }
}
