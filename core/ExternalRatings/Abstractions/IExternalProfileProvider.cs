using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings.Models;

namespace ALDENO.ExternalRatings.Abstractions;

/// <summary>Reads player profiles from the RTTF ratings site.</summary>
public interface IExternalProfileProvider
{
    /// <summary>The profile, or null with the reason it could not be read.</summary>
    Task<(ExternalProfile? profile, LoadProfileError error)> TryLoadProfileAsync(int rttfId, CancellationToken cancellationToken);

    /// <summary>
    /// Checks the player's linked profile with RTTF and marks it confirmed. Throws RttfRateLimitedException while RTTF
    /// refuses requests and MergePlayersException when another player holds the same profile.
    /// </summary>
    Task CheckConfirmationAsync(PlayerModel player, CancellationToken cancellationToken);
}

/// <summary>A request budget shared by everyone who calls a route of an outside site.</summary>
public interface IRttfThrottle
{
    /// <summary>How long the route still refuses requests; zero when it may be called.</summary>
    Task<TimeSpan> GetRemainingAsync(string route, CancellationToken cancellationToken);

    /// <summary>Holds the route back for the given time after the site refused a request.</summary>
    void Hold(string route, TimeSpan wait);
}

public enum LoadProfileError
{
    None = 0,
    NotFound,
    /// <summary>The page opened with the "player not found" popup.</summary>
    NotFoundPopupShown,
    ParseFailed,
    RateLimited,
    Unavailable,
}
