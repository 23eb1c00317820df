namespace ALDENO.API.Auth.OpenId;

/// <summary>ALDENO API authorization scopes.</summary>
public static class AldenoScopes
{
    /// <summary>
    /// This scope value must match the one registered with OpenIddict, or clients cannot request
    /// it.
    /// </summary>
    public const string Rating = "aldeno:rating";
    public const string Games = "aldeno:games";
}

/// <summary>Custom claim types carried with the rating scope.</summary>
public static class AldenoClaims
{
    // JSON array with per-hand rating details (access token only).
    public const string Rating = "aldeno_rating";
}
