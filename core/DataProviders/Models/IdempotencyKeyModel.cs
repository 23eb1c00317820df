/*
 * The stored row for an idempotency key and the result of claiming one; ClaimAsync returns an
 * IdempotencyClaim whose Row is the row it read or created.
 */
namespace ALDENO.DataProviders.Models;

/// <summary>One stored Idempotency-Key of a player and the response it produced.</summary>
public class IdempotencyKeyModel
{
    public long Id { get; set; }
    public int PlayerId { get; set; }
    public byte[] KeyHash { get; set; } = [];
    public byte[] RequestHash { get; set; } = [];
    public Guid LockToken { get; set; }
    public DateTime LockedAt { get; set; }
    /// <summary>
    /// Null while the request is unfinished; ClaimAsync replays only rows where it is set.
    /// </summary>
    public int? StatusCode { get; set; }
    public string? ContentType { get; set; }
    public string? Location { get; set; }
    public byte[]? ResponseBody { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

public enum IdempotencyClaimStatus
{
    Claimed,
    Replay,
    InProgress,
    Mismatch,
}

public record IdempotencyClaim(IdempotencyClaimStatus Status, IdempotencyKeyModel? Row);
