namespace ALDENO.API.Configuration;

/// <summary>
/// Tunable rate-limiting policies (global per-IP ceiling + named axis policies). Every value
/// is operator-overridable via configuration (appsettings.json) or, in production, the
/// RateLimit__* environment variables; never hardcode a deployment value into the
/// policies. All limits are scoped by caller identity when present and fall back to remote IP
/// otherwise; a separate stricter limit applies to anonymous traffic.
/// </summary>
public class RateLimitOptions
{
    /// <summary>Master switch. False disables all rate limiting (nothing is ever limited).</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>IPs of the trusted reverse proxies forwarding for us; forwarded headers are accepted only from these.</summary>
    public string[]? KnownProxies { get; set; }

    /// <summary>Global per-IP token bucket applied to every API request (the outer ceiling).</summary>
    public TokenBucketSettings Global { get; set; } = new();

    /// <summary>"heavy": expensive authenticated list/open reads.</summary>
    public TokenBucketSettings Heavy { get; set; } = new()
    {
        AnonymousPermitsPerWindow = 15,
        AuthenticatedPermitsPerWindow = 40,
        QueueLimit = 0 // burst above the bucket is rejected with 429 instead of queued
    };

    /// <summary>"avatars": avatar render/download.</summary>
    public TokenBucketSettings Avatars { get; set; } = new()
    {
        AnonymousPermitsPerWindow = 300,
        AuthenticatedPermitsPerWindow = 600,
        BurstSize = 100,
        QueueLimit = 0
    };

    /// <summary>"places": reverse-geocoding proxy.</summary>
    public TokenBucketSettings Places { get; set; } = new()
    {
        AnonymousPermitsPerWindow = 5,
        AuthenticatedPermitsPerWindow = 20,
        BurstSize = 10,
        QueueLimit = 0
    };

    /// <summary>"announce" telemetry post.</summary>
    public TokenBucketSettings AnnounceTopic { get; set; } = new()
    {
        AnonymousPermitsPerWindow = 3,
        AuthenticatedPermitsPerWindow = 10,
        BurstSize = 5,
        QueueLimit = 0
    };

    /// <summary>"badges": player badge reads.</summary>
    public TokenBucketSettings Badges { get; set; } = new()
    {
        AnonymousPermitsPerWindow = 10,
        AuthenticatedPermitsPerWindow = 30,
        QueueLimit = 0
    };

    /// <summary>Unknown-language request report; very tight bucket.</summary>
    public TokenBucketSettings LanguageRequests { get; set; } = new()
    {
        WindowSeconds = 3600,
        AnonymousPermitsPerWindow = 5,
        AuthenticatedPermitsPerWindow = 5,
        QueueLimit = 0
    };

    /// <summary>Photo upload; very tight bucket.</summary>
    public TokenBucketSettings PhotoUploads { get; set; } = new()
    {
        WindowSeconds = 600,
        AnonymousPermitsPerWindow = 2,
        AuthenticatedPermitsPerWindow = 10,
        QueueLimit = 0
    };

    /// <summary>Max concurrent "heavy" requests across the whole server (DB-pool protection); excess is rejected with 429.</summary>
    public ConcurrencySettings HeavyConcurrency { get; set; } = new();

    /// <summary>Settings for client-reported 429 rejections, whose log level may be downgraded once per client per cooldown.</summary>
    public RejectionReportSettings RejectionReport { get; set; } = new();
}

/// <summary>
/// A token-bucket policy: a few policies are stricter for anonymous callers.
/// The two <c>*PermitsPerWindow</c> fields are keyed off the effective identity.
/// </summary>
public class TokenBucketSettings
{
    /// <summary>Replenishment window, in seconds.</summary>
    public int WindowSeconds { get; set; } = 60;

    /// <summary>Bucket capacity for anonymous (unauthenticated) callers.</summary>
    public int AnonymousPermitsPerWindow { get; set; } = 60;

    /// <summary>Bucket capacity for authenticated callers.</summary>
    public int AuthenticatedPermitsPerWindow { get; set; } = 240;

    /// <summary>Burst headroom added on top of the window permits.</summary>
    public int BurstSize { get; set; }

    /// <summary>Requests that may queue once the bucket is empty before being rejected (0 = reject immediately).</summary>
    public int QueueLimit { get; set; }
}

/// <summary>Report path for client-reported 429 rejections: a report downgrades the logged rejection, limited per client by a cooldown and globally by a budget per window.</summary>
public class RejectionReportSettings
{
    /// <summary>Master switch. False treats the reports as absent (every 429 stays ERROR).</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Re-posts from a client already downgraded inside this window stay ERROR.</summary>
    public int PerClientCooldownSeconds { get; set; } = 600;

    /// <summary>Process-global budget on downgraded 429s per window.</summary>
    public int GlobalMaxPerWindow { get; set; } = 6;

    /// <summary>
    /// The window, in seconds, over which GlobalMaxPerWindow counts; the defaults allow at most 6
    /// downgraded 429s per 60 seconds across the process.
    /// </summary>
    public int GlobalWindowSeconds { get; set; } = 60;
}

/// <summary>A global semaphore limiting concurrent in-flight heavy reads; bounds DB-connection pool pressure. Rejection is 429.</summary>
public class ConcurrencySettings
{
    /// <summary>
    /// The number of heavy requests allowed to run at the same time; with the defaults, 10 run
    /// while up to 20 more wait, and any request beyond those 30 gets a 429.
    /// </summary>
    public int PermitLimit { get; set; } = 10;
    /// <summary>
    /// The number of heavy requests allowed to wait for a free permit; unlike the token buckets
    /// this queue defaults to 20 rather than 0, so a burst is delayed before any of it is rejected.
    /// </summary>
    public int QueueLimit { get; set; } = 20;
}
