namespace ALDENO.API.Configuration;

/// <summary>
/// Server-side idempotency / de-duplication for state-changing POST/PUT/DELETE requests, keyed by the
/// client-supplied Idempotency-Key header scoped to the authenticated principal + method + path.
/// </summary>
public class IdempotencyOptions
{
    /// <summary>Master switch. False disables idempotency entirely (such requests behave normally).</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>How long a completed (succeeded) response is retained so a retried request replays it; older rows are reaped.</summary>
    public TimeSpan Retention { get; set; } = TimeSpan.FromDays(1);
    /// <summary>How long a key may remain 'in progress' before a lost-connection orphan may be re-claimed.</summary>
    public TimeSpan InProgressTimeout { get; set; } = TimeSpan.FromMinutes(2);
    /// <summary>Cap on a succeeded response body stored for replay; larger responses are not stored.</summary>
    public int MaxResponseBytes { get; set; } = 1024 * 1024;
    /// <summary>How often the background reaper purges responses older than <see cref="Retention"/>.</summary>
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(1);
}
