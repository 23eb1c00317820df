/*
 * Chooses the log level of each rate-limit rejection and writes one log line for it. A client is
 * keyed by its PlayerId claim, else its remote IP, else "unknown". TryDowngrade grants Warning
 * only when the client has no downgrade within its cooldown and the sliding window still has room.
 * Both records are static, so every instance in the process shares them.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using ALDENO.API.Configuration;

namespace ALDENO.API.Services;

/// <summary>
/// Logs every 429 at Error level, except that the first rejection of a client inside its cooldown is downgraded to a
/// warning, while the process-wide budget of downgrades per window lasts.
/// </summary>
public class RateLimitRejectionReporter(IOptions<RateLimitOptions> options, TimeProvider timeProvider,
    ILogger<RateLimitRejectionReporter> logger) : IRateLimitRejectionReporter
{
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastDowngrade = new();
    private static readonly ConcurrentQueue<DateTimeOffset> GlobalDowngrades = new();

    public Task ReportAsync(HttpContext httpContext)
    {
        var settings = options.Value.RejectionReport;
        var client = httpContext.User.FindFirst("PlayerId")?.Value ?? httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var level = settings.Enabled && TryDowngrade(client, settings) ? LogLevel.Warning : LogLevel.Error;
        logger.Log(level, "Rate limit rejected {Method} {Path} from {Client}", httpContext.Request.Method,
            httpContext.Request.Path.Value, client);
        return Task.CompletedTask;
    }

    private bool TryDowngrade(string client, RejectionReportSettings settings)
    {
        var now = timeProvider.GetUtcNow();
        // Example: with a 60 s cooldown, a client downgraded at t=0 s is logged as Error at t=30 s
        // and can be downgraded again from t=60 s.
        if (LastDowngrade.TryGetValue(client, out var last) && now - last < TimeSpan.FromSeconds(settings.PerClientCooldownSeconds))
        {
            return false;
        }

        lock (GlobalDowngrades)
        {
            while (GlobalDowngrades.TryPeek(out var oldest) && now - oldest >= TimeSpan.FromSeconds(settings.GlobalWindowSeconds))
            {
                GlobalDowngrades.TryDequeue(out _);
            }
            if (GlobalDowngrades.Count >= settings.GlobalMaxPerWindow)
            {
                return false;
            }
            GlobalDowngrades.Enqueue(now);
        }
        // Set only after a global slot was taken, so a client refused by the budget is not put
        // into cooldown.
        LastDowngrade[client] = now;
        return true;
    }
}
