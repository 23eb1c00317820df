namespace ALDENO.Exceptions;

/// <summary>The player already has a confirmed RTTF profile.</summary>
public class RttfProfileAlreadyConfirmedException(int playerId)
    : Exception($"Player {playerId} already has a confirmed RTTF profile.");

/// <summary>The RTTF profile is already linked to another player.</summary>
public class RttfProfileConflictException(int rttfUserId, string conflictingPlayerName, int conflictingPlayerId)
    : Exception($"RTTF profile {rttfUserId} is already linked to player {conflictingPlayerId}.")
{
    public int RttfUserId { get; } = rttfUserId;
    public string ConflictingPlayerName { get; } = conflictingPlayerName;
    public int ConflictingPlayerId { get; } = conflictingPlayerId;
}

/// <summary>RTTF refuses requests for a while.</summary>
public class RttfRateLimitedException(TimeSpan retryAfter)
    : Exception($"RTTF rate limit, retry in {ToMinutes(retryAfter)} min.")
{
    public TimeSpan RetryAfter { get; } = retryAfter;

    /// <summary>Whole minutes, rounded up.</summary>
    public static int ToMinutes(TimeSpan wait) => (int)Math.Ceiling(wait.TotalMinutes);
}
