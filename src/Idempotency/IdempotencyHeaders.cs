/*
 * Gathers as constants the idempotency HTTP header names and the in-progress value that request
 * handling shares.
 */
namespace ALDENO.API.Idempotency;

public static class IdempotencyHeaders
{
    public const string Key = "Idempotency-Key";
    public const string Supported = "Idempotency-Supported";
    public const string Status = "Idempotency-Status";
    public const string InProgress = "in-progress";
    public const string Replayed = "Idempotency-Replayed";
}
