/*
 * Registers ASP.NET Core rate limiting from the "RateLimit" section: seven named token-bucket
 * policies and, when enabled, a chained global limiter. The buckets are keyed by the PlayerId
 * claim for signed-in callers and by remote IP otherwise. The global chain applies a "global"
 * bucket only to endpoints without a named policy, then a concurrency gate shared by all
 * heavy-policy endpoints. Rejections are reported and answered with a JSON 429. Forwarded-header
 * settings with known proxies let the remote IP reflect the client behind a proxy.
 */
using System.Net;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using ALDENO.API.Configuration;
using ALDENO.API.Extensions;
using ALDENO.API.Services;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.DI;

public static class RateLimitConfiguration
{
    /// <summary>
    /// These names must match the EnableRateLimiting attributes on endpoints; HeavyPolicy is also
    /// compared in IsHeavyEndpoint to select the concurrency limiter.
    /// </summary>
    public const string HeavyPolicy = "heavy-db";
    public const string AvatarsPolicy = "avatars";
    public const string PlacesPolicy = "places";
    public const string AnnounceTopicPolicy = "announce-topic";
    public const string BadgesPolicy = "badges";
    public const string LanguageRequestsPolicy = "language-requests";
    public const string PhotoUploadsPolicy = "photo-uploads";

    public static IServiceCollection AddAldenoRateLimiter(this IServiceCollection services, IConfiguration configuration)
    {
        // Scoped, because OnRejectedAsync resolves it from the request's own service provider.
        services.AddScoped<IRateLimitRejectionReporter, RateLimitRejectionReporter>();

        services.Configure<RateLimitOptions>(configuration.GetSection("RateLimit"));
        services.AddRateLimiter(limiter =>
        {
            limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            limiter.OnRejected = OnRejectedAsync;
        });

        // The configure delegate depends on IOptions<RateLimitOptions>, so policies are built from
        // the bound section when RateLimiterOptions is first resolved, not at registration time.
        services.AddOptions<RateLimiterOptions>()
            .Configure<IOptions<RateLimitOptions>>((limiter, rateLimitOptionsWrapper) =>
            {
                var rateLimitOptions = rateLimitOptionsWrapper.Value;

                foreach (var (name, settings) in NamedPolicies(rateLimitOptions))
                {
                    // When rate limiting is disabled, every name is still registered as a no-limit
                    // policy, so endpoints that name a policy find it instead of failing.
                    if (!rateLimitOptions.Enabled)
                    {
                        limiter.AddPolicy(name, _ => RateLimitPartition.GetNoLimiter(name));
                        continue;
                    }

                    // The partition is chosen per request. The settings captured for this policy
                    // are used only when a partition key is seen for the first time.
                    limiter.AddPolicy(name, httpContext => CreateTokenBucketPartition(httpContext, settings, name));
                }

                if (!rateLimitOptions.Enabled)
                {
                    return;
                }

                // A request must get a lease from both chained limiters. For example, with
                // HeavyConcurrency PermitLimit 4 and QueueLimit 10, a fifth concurrent heavy
                // request waits, and one beyond 14 in flight is rejected, across all callers
                // together.
                limiter.GlobalLimiter = PartitionedRateLimiter.CreateChained(
                    PartitionedRateLimiter.Create<HttpContext, string>(httpContext =>
                        HasNamedPolicy(httpContext)
                            ? RateLimitPartition.GetNoLimiter("global-skip")
                            : CreateTokenBucketPartition(httpContext, rateLimitOptions.Global, "global")),
                    PartitionedRateLimiter.Create<HttpContext, string>(httpContext =>
                        IsHeavyEndpoint(httpContext)
                            ? RateLimitPartition.GetConcurrencyLimiter("heavy-concurrency", _ =>
                                new ConcurrencyLimiterOptions
                                {
                                    PermitLimit = rateLimitOptions.HeavyConcurrency.PermitLimit,
                                    QueueLimit = rateLimitOptions.HeavyConcurrency.QueueLimit,
                                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst
                                })
                            : RateLimitPartition.GetNoLimiter("concurrency-skip")));
            });

        return services;
    }

    private static IEnumerable<(string Name, TokenBucketSettings Settings)> NamedPolicies(RateLimitOptions options)
    {
        return
        [
            (HeavyPolicy, options.Heavy),
            (AvatarsPolicy, options.Avatars),
            (PlacesPolicy, options.Places),
            (AnnounceTopicPolicy, options.AnnounceTopic),
            (BadgesPolicy, options.Badges),
            (LanguageRequestsPolicy, options.LanguageRequests),
            (PhotoUploadsPolicy, options.PhotoUploads)
        ];
    }

    /// <summary>
    /// Only X-Forwarded-For and X-Forwarded-Proto are honoured. Entries under
    /// "RateLimit:KnownProxies" that do not parse as IP addresses are skipped silently; with none,
    /// the framework's default loopback proxies remain.
    /// </summary>
    public static IServiceCollection ConfigureForwardedHeaders(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.Configure<Microsoft.AspNetCore.Builder.ForwardedHeadersOptions>(forwarded =>
        {
            forwarded.ForwardedHeaders =
                Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor |
                Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;

            var knownProxies = configuration.GetSection("RateLimit:KnownProxies").Get<string[]>();
            if (knownProxies != null)
            {
                foreach (var proxy in knownProxies)
                {
                    if (IPAddress.TryParse(proxy, out var address))
                    {
                        forwarded.KnownProxies.Add(address);
                    }
                }
            }
        });

        return services;
    }

    private static RateLimitPartition<string> CreateTokenBucketPartition(
        HttpContext httpContext,
        TokenBucketSettings settings,
        string prefix)
    {
        var isAuthenticated = TryGetPlayerId(httpContext, out var playerId);

        var permitsPerWindow = isAuthenticated
            ? settings.AuthenticatedPermitsPerWindow
            : settings.AnonymousPermitsPerWindow;

        // Example: with BurstSize 0, anonymous 20 and authenticated 60, anonymous callers get a
        // 20-token bucket and signed-in callers get 60. With BurstSize 100, both get 100, refilled
        // by 20 or 60 tokens every WindowSeconds.
        var burstSize = settings.BurstSize > 0 ? settings.BurstSize : settings.AnonymousPermitsPerWindow;
        var tokenLimit = Math.Max(burstSize, permitsPerWindow);

        var partitionKey = isAuthenticated
            ? $"{prefix}:u:{playerId}"
            : $"{prefix}:ip:{GetClientIp(httpContext)}";

        return RateLimitPartition.GetTokenBucketLimiter(partitionKey, _ => new TokenBucketRateLimiterOptions
        {
            TokenLimit = tokenLimit,
            TokensPerPeriod = permitsPerWindow,
            ReplenishmentPeriod = TimeSpan.FromSeconds(settings.WindowSeconds),
            QueueLimit = settings.QueueLimit,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            AutoReplenishment = true
        });
    }

    private static bool TryGetPlayerId(HttpContext httpContext, out string playerId)
    {
        playerId = httpContext.User.FindFirst("PlayerId")?.Value ?? string.Empty;
        // An empty or "0" PlayerId counts as anonymous, so such callers are limited by IP.
        return !string.IsNullOrEmpty(playerId) && playerId != "0";
    }

    private static bool IsHeavyEndpoint(HttpContext httpContext)
    {
        // With no endpoint selected, the metadata is null and the result is false; a request only
        // counts as heavy when its attribute names exactly "heavy-db".
        var endpoint = httpContext.GetEndpoint();
        var metadata = endpoint?.Metadata.GetMetadata<EnableRateLimitingAttribute>();
        return metadata?.PolicyName == HeavyPolicy;
    }

    private static bool HasNamedPolicy(HttpContext httpContext)
    {
        var endpoint = httpContext.GetEndpoint();
        var metadata = endpoint?.Metadata.GetMetadata<EnableRateLimitingAttribute>();
        // Any policy name counts, so every endpoint with an EnableRateLimiting attribute skips the
        // global bucket.
        return metadata?.PolicyName != null;
    }

    private static string GetClientIp(HttpContext httpContext)
    {
        return httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    }

    private static async ValueTask OnRejectedAsync(OnRejectedContext context, CancellationToken cancellationToken)
    {
        var response = context.HttpContext.Response;

        try
        {
            var reporter = context.HttpContext.RequestServices.GetService<IRateLimitRejectionReporter>();
            if (reporter != null)
            {
                // The reporter runs before the response is written, and any exception it throws is
                // swallowed so that the client still receives the 429.
                await reporter.ReportAsync(context.HttpContext);
            }
        }
        catch
        {
            // Best-effort reporting; never block the 429 response.
        }

        // Retry-After is sent only when the rejecting lease provides that metadata.
        if (context.Lease.TryGetMetadata(MetadataName.RetryAfter, out TimeSpan retryAfter))
        {
            response.SetRetryAfter(retryAfter);
        }

        response.StatusCode = StatusCodes.Status429TooManyRequests;
        response.ContentType = "application/json";

        var error = new ErrorResponse
        {
            ErrorCode = ErrorCode.RateLimitExceeded,
            Title = "Too Many Requests",
            Status = StatusCodes.Status429TooManyRequests,
            Detail = "Request rate limit exceeded. Please retry later."
        };

        // Uses the default JsonSerializer options rather than any MVC-configured ones, so property
        // names keep their declared casing unless attributes on ErrorResponse change them.
        await response.WriteAsync(JsonSerializer.Serialize(error), cancellationToken);
    }
}
