using System.Collections.Generic;
using System.Security.Claims;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Auth.OpenId;

/// <summary>Builds the OpenID Connect identity claims for a player.</summary>
public interface IOpenIdClaimsService
{
    /// <summary>
    /// The granted scopes decide which claims come out; the subject claim is always included.
    /// </summary>
    List<Claim> BuildClaims(PlayerModel player, IEnumerable<string> grantedScopes);
}
