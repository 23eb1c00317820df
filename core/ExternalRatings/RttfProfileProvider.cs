/*
 * Fetches an RTTF player page, scrapes the profile out of its HTML and lets a player's linked
 * profile be confirmed through the repository. Every request goes through one IRttfThrottle route:
 * while that route is held nothing is sent, and a 429 answer holds it for the Retry-After time.
 * TryLoadProfileAsync returns failures as LoadProfileError values, and CheckConfirmationAsync
 * turns them into exceptions.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.ExternalRatings;

/// <summary>Reads the profile page <c>{BaseUrl}/player/{id}</c> of the RTTF site.</summary>
public class RttfProfileProvider(HttpClient http, RttfConfiguration configuration, IRttfThrottle throttle, IRttfRepository repository)
    : IExternalProfileProvider
{
    public async Task<(ExternalProfile? profile, LoadProfileError error)> TryLoadProfileAsync(int rttfId, CancellationToken cancellationToken)
    {
        // This is checked first, so nothing reaches the site while the route is held.
        if (await throttle.GetRemainingAsync(RttfConfiguration.Route, cancellationToken) > TimeSpan.Zero)
        {
            return (null, LoadProfileError.RateLimited);
        }

        string html;
        try
        {
            using var response = await http.GetAsync($"{configuration.BaseUrl.TrimEnd('/')}/{RttfConfiguration.Route}/{rttfId}",
                cancellationToken);
            switch (response.StatusCode)
            {
                case HttpStatusCode.TooManyRequests:
                    // Delta is null when Retry-After is missing or given as a date, and then the
                    // route is held for one minute.
                    throttle.Hold(RttfConfiguration.Route, response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1));
                    return (null, LoadProfileError.RateLimited);
                case HttpStatusCode.NotFound:
                    return (null, LoadProfileError.NotFound);
                // This case is reached only after 429 and 404, so every other status, other 2xx
                // codes included, counts as Unavailable.
                case not HttpStatusCode.OK:
                    return (null, LoadProfileError.Unavailable);
            }
            html = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Network errors and HttpClient timeouts end here; a cancellation the caller asked for
            // propagates instead.
            return (null, LoadProfileError.Unavailable);
        }
        return Parse(rttfId, html);
    }

    public async Task CheckConfirmationAsync(PlayerModel player, CancellationToken cancellationToken)
    {
        var rttfId = player.RttfUserId ?? throw new InvalidOperationException($"Player {player.Id} has no RTTF profile.");
        var (profile, error) = await TryLoadProfileAsync(rttfId, cancellationToken);
        if (error == LoadProfileError.RateLimited)
        {
            // A 429 with a Retry-After of 90 seconds gives a RetryAfter near 90 s, which the
            // message shows as 2 min.
            throw new RttfRateLimitedException(await throttle.GetRemainingAsync(RttfConfiguration.Route, cancellationToken));
        }
        if (profile is null)
        {
            throw new InvalidOperationException($"RTTF profile {rttfId} could not be checked: {error}.");
        }
        await repository.ConfirmRttfProfileAsync(player.Id, profile.Id, profile.Name, profile.City, profile.BornYear, cancellationToken);
    }

    private static (ExternalProfile?, LoadProfileError) Parse(int rttfId, string html)
    {
        // A page served with 200 but showing the not-found popup is told apart from a parse
        // failure.
        if (html.Contains("class=\"popup-not-found\"", StringComparison.Ordinal))
        {
            return (null, LoadProfileError.NotFoundPopupShown);
        }
        if (Field(html, "player-name") is not { Length: > 0 } name)
        {
            return (null, LoadProfileError.ParseFailed);
        }
        var ratings = new Dictionary<HandType, ExternalRatingInfo>();
        // Text made only of digits after a data-hand attribute gives a rating, e.g. data-hand "X"
        // with text 1520 gives 1520. Names that don't parse as a HandType are skipped, and a
        // repeated hand keeps its last value.
        foreach (Match m in Regex.Matches(html, "data-hand=\"(\\w+)\"[^>]*>\\s*(\\d+)\\s*<"))
        {
            if (Enum.TryParse<HandType>(m.Groups[1].Value, out var hand))
            {
                ratings[hand] = new ExternalRatingInfo(int.Parse(m.Groups[2].Value));
            }
        }
        return (new ExternalProfile
        {
            Id = rttfId,
            Name = name,
            City = Field(html, "player-city"),
            BornYear = int.TryParse(Field(html, "player-born"), out var born) ? born : null,
            RatingInfo = ratings,
        }, LoadProfileError.None);
    }

    private static string? Field(string html, string cssClass)
    {
        var match = Regex.Match(html, $"class=\"{cssClass}\"[^>]*>([^<]*)<");
        // Only class="name" matches exactly. The text up to the first '<' is trimmed and
        // HTML-decoded, e.g. " A &amp; B " gives "A & B", and empty text gives null.
        return match.Success && match.Groups[1].Value.Trim() is { Length: > 0 } value ? WebUtility.HtmlDecode(value) : null;
    }
}

/// <summary>Keeps, per route, the time until which the site refuses requests.</summary>
public class RttfThrottle(TimeProvider timeProvider) : IRttfThrottle
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _heldUntil = new();

    public Task<TimeSpan> GetRemainingAsync(string route, CancellationToken cancellationToken)
    {
        // The result is clamped at zero: a hold of 90 s set at 12:00:00 and asked at 12:01:00
        // gives 30 s, and an expired entry reads as zero.
        var left = _heldUntil.TryGetValue(route, out var until) ? until - timeProvider.GetUtcNow() : TimeSpan.Zero;
        return Task.FromResult(left > TimeSpan.Zero ? left : TimeSpan.Zero);
    }

    /// <summary>
    /// A new hold replaces the old one, even when the new one ends sooner.
    /// </summary>
    public void Hold(string route, TimeSpan wait) => _heldUntil[route] = timeProvider.GetUtcNow() + wait;
}
