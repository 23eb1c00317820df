using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Auth;

/// <summary>The redirect targets that end an outside-provider sign-in.</summary>
public static class AuthRedirectUrls
{
    /// <summary>
    /// Every field is listed empty, as on success, with the error code as its number in the fragment.
    /// </summary>
    public static string Failure(string redirectUri, ErrorCode code) =>
        $"{redirectUri}#ErrorCode={(int)code}&PlayerId=&Name=&Email=&Token=&RefreshToken=";
}
