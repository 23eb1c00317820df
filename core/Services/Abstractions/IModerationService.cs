using ALDENO.DataProviders.Models;
using ALDENO.Messages;
using ALDENO.Types;

namespace ALDENO.Services.Abstractions;

/// <summary>The chat moderation: the report queue, decisions and their journal, bans and the moderators' settings.</summary>
public interface IModerationService
{
    /// <summary>One item per player with open reports, the latest reported first.</summary>
    Task<IEnumerable<ModerationQueueItem>> GetQueueAsync(CancellationToken cancellationToken = default);

    /// <summary>Records the decision, carries it out (ban, purge) and closes the target's open reports.</summary>
    Task<DecisionOutcome> DecideAsync(int moderatorId, DecisionDraft draft, CancellationToken cancellationToken = default);

    /// <summary>Undoes a decision: lifts its ban, restores the geo messages it removed and reopens its reports.</summary>
    Task<ModerationError> RevertAsync(int moderatorId, int decisionId, CancellationToken cancellationToken = default);

    /// <summary>Decisions below the id before, newest first, each with the count of reports it closed.</summary>
    Task<IEnumerable<(ModerationDecisionModel, int)>> GetJournalAsync(int? before, int take, CancellationToken cancellationToken = default);

    /// <summary>Bans in force with the player, the moderator and the decision loaded.</summary>
    Task<IEnumerable<PlayerBanModel>> GetActiveBansAsync(CancellationToken cancellationToken = default);

    /// <summary>Lifts the player's bans of the scope (all of them for Both) and records the lift as a decision.</summary>
    Task<ModerationError> LiftBanAsync(int moderatorId, int playerId, BanScope scope, CancellationToken cancellationToken = default);

    Task<ModeratorSettingsModel> GetSettingsAsync(int moderatorId, CancellationToken cancellationToken = default);

    Task<ModeratorSettingsModel> SetSettingsAsync(int moderatorId, bool telegramNotify, CancellationToken cancellationToken = default);
}

public enum ModerationError
{
    None,
    Conflict,
    PlayerNotFound,
    MessageNotFound,
    OtherNeedsComment,
    BanNeedsReason,
    BadCombination,
    DecisionNotFound,
    NotRevertable,
    NoBanToLift,
}

/// <summary>A ruling as asked; Term null means a ban without end, MessageId names a geo chat message of the target.</summary>
public record DecisionDraft(int TargetPlayerId, ModerationAction Action, ReportReason? Reason, string? Comment, TimeSpan? Term,
    ModerationPurge Purge, int? MessageId, DecisionSource Source);

/// <summary>The decision made, or on a conflict the decision or ban in force that stood in the way.</summary>
public record DecisionOutcome(ModerationError Error, ModerationDecisionModel? Decision = null, int ReportsClosed = 0,
    ModerationDecisionModel? Existing = null, PlayerBanModel? ExistingBan = null);

/// <summary>A reported player with everything a moderator needs to rule.</summary>
public class ModerationQueueItem
{
    /// <summary>How long a player counts as new.</summary>
    public static readonly TimeSpan NewPlayerPeriod = TimeSpan.FromDays(7);

    public PlayerModel Player { get; set; } = null!;
    public int GamesTotal { get; set; }
    public List<ReportModel> Reports { get; set; } = [];
    /// <summary>The players mentioned in the reported and recent messages.</summary>
    public IReadOnlyDictionary<int, PlayerModel> MentionedPlayers { get; set; } = new Dictionary<int, PlayerModel>();
    public int ReportersCount { get; set; }
    public DateTime LastAt { get; set; }
    /// <summary>The player's latest geo chat messages, removed ones too, newest first.</summary>
    public List<GeoChatMessageModel> ChatMessages { get; set; } = [];
    public List<ModerationDecisionModel> History { get; set; } = [];
    public PlayerBan? ActiveBan { get; set; }
    public ModerationPurgeable Purgeable { get; set; } = new(0, 0);

    /// <summary>Registered within the last <see cref="NewPlayerPeriod"/> and no game played.</summary>
    public bool IsNewWithoutGames(DateTime now) => GamesTotal == 0 && Player.CreatedAt > now - NewPlayerPeriod;
}

/// <summary>The player's messages a purge could remove: geo chat messages not removed yet and private messages sent.</summary>
public record ModerationPurgeable(int Geo, int Private);
