using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>The stored Idempotency-Keys, one row per player and key hash.</summary>
public interface IIdempotencyRepository
{
    /// <summary>
    /// Claims a key for a request: a new or expired key, or one whose lock went stale, is claimed; a completed one with the
    /// same request hash is replayed; a locked one is in progress; another request under the same key is a mismatch.
    /// </summary>
    Task<IdempotencyClaim> ClaimAsync(int playerId, byte[] keyHash, byte[] requestHash, TimeSpan retention,
        TimeSpan inProgressTimeout, CancellationToken cancellationToken);

    /// <summary>Stores the response while the lock is still held; false when the row was taken over.</summary>
    Task<bool> CompleteAsync(long id, Guid lockToken, int statusCode, string? contentType, string? location, byte[] body,
        CancellationToken cancellationToken);

    /// <summary>Deletes an uncompleted claim that is still held with the lock token.</summary>
    Task ReleaseAsync(long id, Guid lockToken, CancellationToken cancellationToken);

    Task<int> DeleteExpiredAsync(TimeSpan retention, CancellationToken cancellationToken);
}
