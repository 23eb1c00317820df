using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Services.Abstractions;

/// <summary>What a player does against others: block lists and reports.</summary>
public interface IPlayerSafetyService
{
    /// <summary>The user's blocks, newest first, with the blocked players (hands and images) loaded.</summary>
    Task<IEnumerable<PlayerBlockModel>> GetBlockedAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>Blocks the player; blocking again changes nothing.</summary>
    Task<SafetyError> BlockAsync(int userId, int playerId, CancellationToken cancellationToken = default);

    Task<SafetyError> UnblockAsync(int userId, int playerId, CancellationToken cancellationToken = default);

    /// <summary>Stores the report with a copy of the message, blocks the target when asked and tells the moderators.</summary>
    Task<ReportOutcome> ReportAsync(int reporterId, ReportDraft draft, CancellationToken cancellationToken = default);
}

public enum SafetyError
{
    None,
    Self,
    NotFound,
    /// <summary>No such message of the target in the chat given (for a private message: sent to the reporter).</summary>
    NotParticipant,
    OtherNeedsComment,
}

public record ReportDraft(int TargetPlayerId, ReportContext Context, int? MessageId, ReportReason Reason, string? Comment, bool AlsoBlock);

/// <summary>The stored report (null on an error) and whether the target is blocked by the reporter now.</summary>
public record ReportOutcome(SafetyError Error, ReportModel? Report, bool Blocked);
