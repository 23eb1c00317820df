/*
 * Turns moderation models into API response shapes: report details with message snapshots, chat
 * messages as moderators see them, decisions, per-player queue items, bans and moderator settings.
 * ModerationQueueItemResponse is the root. It builds the report, chat-message and decision
 * responses for one item and passes the item's mentioned-players map down, so mentions in every
 * snapshot and message resolve against the same lookup. The auto-hide threshold and the current
 * time are supplied by the caller rather than read here.
 */
using ALDENO.DataProviders;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;
using ALDENO.Messages;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public class ReportSnapshotResponse
{
    /// <summary>
    /// Without a lookup, Mentions stays null rather than empty. With one, mentions are parsed from
    /// the content by GeoChatMentionResponse.OfTokens.
    /// </summary>
    public ReportSnapshotResponse(MessageSnapshot snapshot, IReadOnlyDictionary<int, PlayerModel>? mentioned = null)
    {
        Id = snapshot.Id;
        SenderId = snapshot.SenderId;
        Content = snapshot.Content;
        SentAt = snapshot.SentAt;
        Mentions = mentioned == null ? null : GeoChatMentionResponse.OfTokens(snapshot.Content, mentioned);
    }

    public int Id { get; set; }
    public int SenderId { get; set; }
    public string Content { get; set; } = "";
    public DateTime SentAt { get; set; }
    public List<GeoChatMentionResponse>? Mentions { get; set; }
}

public class ReportDetailsResponse
{
    /// <summary>
    /// One mentioned-players lookup serves the main snapshot and every attached message. A missing
    /// snapshot gives a null MessageSnapshot, and a null AttachedMessages list stays null rather
    /// than becoming empty.
    /// </summary>
    public ReportDetailsResponse(ReportModel report, IReadOnlyDictionary<int, PlayerModel> mentioned)
    {
        Id = report.Id;
        Context = report.Context;
        MessageId = report.MessageId;
        MessageSnapshot = report.MessageSnapshot == null ? null : new ReportSnapshotResponse(report.MessageSnapshot, mentioned);
        AttachedMessages = report.AttachedMessages?.Select(m => new ReportSnapshotResponse(m, mentioned)).ToList();
        Reason = report.Reason;
        Comment = report.Comment;
        AlsoBlocked = report.AlsoBlocked;
        Reporter = new PlayerResponse(report.Reporter);
        CreatedAt = report.CreatedAt;
    }

    public int Id { get; set; }
    public ReportContext Context { get; set; }
    public int? MessageId { get; set; }
    public ReportSnapshotResponse? MessageSnapshot { get; set; }
    public List<ReportSnapshotResponse>? AttachedMessages { get; set; }
    public ReportReason Reason { get; set; }
    public string? Comment { get; set; }
    public bool AlsoBlocked { get; set; }
    public PlayerResponse Reporter { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}

public class ModerationChatMessageResponse
{
    /// <summary>
    /// autoHideReporters is the count of open reporters at which a live message is reported as
    /// auto-hidden.
    /// </summary>
    public ModerationChatMessageResponse(GeoChatMessageModel message, int autoHideReporters,
        IReadOnlyDictionary<int, PlayerModel> mentioned)
    {
        Id = message.Id;
        Content = message.Content;
        SentAt = message.SentAt;
        Mentions = GeoChatMentionResponse.OfTokens(message.Content, mentioned);
        // Any set DeletedAt marks the message deleted, and this must come first because AutoHidden
        // reads it. With a threshold of 3, a live message with 3 or more open reporters is
        // auto-hidden and one with 2 is not.
        IsDeleted = message.DeletedAt != null;
        // deleted beats hidden
        AutoHidden = !IsDeleted && message.OpenReporters >= autoHideReporters;
        OpenReports = message.OpenReports;
    }

    public int Id { get; set; }
    public string Content { get; set; } = "";
    public DateTime SentAt { get; set; }
    public List<GeoChatMentionResponse>? Mentions { get; set; }
    public bool IsDeleted { get; set; }
    public bool AutoHidden { get; set; }
    public int OpenReports { get; set; }
}

public class ModerationDecisionResponse
{
    /// <summary>
    /// reportsCount defaults to 0, which is what the queue item passes for history entries.
    /// Moderator and Target become null when the model has none.
    /// </summary>
    public ModerationDecisionResponse(ModerationDecisionModel decision, int reportsCount = 0)
    {
        Id = decision.Id;
        At = decision.CreatedAt;
        Moderator = decision.Moderator == null ? null : new PlayerResponse(decision.Moderator);
        Target = decision.Target == null ? null : new PlayerResponse(decision.Target);
        Action = decision.Action;
        Reason = decision.Reason;
        Comment = decision.Comment;
        Until = decision.Until;
        Purge = decision.Purge;
        MessageId = decision.MessageId;
        Source = decision.Source;
        ReportsCount = reportsCount;
        DeletedMessages = decision.DeletedMessages;
        RevertedAt = decision.RevertedAt;
    }

    public int Id { get; set; }
    public DateTime At { get; set; }
    public PlayerResponse? Moderator { get; set; }
    public PlayerResponse? Target { get; set; }
    public ModerationAction Action { get; set; }
    public ReportReason? Reason { get; set; }
    public string? Comment { get; set; }
    public DateTime? Until { get; set; }
    public ModerationPurge Purge { get; set; }
    public int? MessageId { get; set; }
    public DecisionSource Source { get; set; }
    public int ReportsCount { get; set; }
    public int DeletedMessages { get; set; }
    public DateTime? RevertedAt { get; set; }
}

public class ModerationQueueItemResponse
{
    /// <summary>
    /// now is passed in so the new-without-games check uses the caller's clock. autoHideReporters
    /// is handed to each chat message response.
    /// </summary>
    public ModerationQueueItemResponse(ModerationQueueItem item, DateTime now, int autoHideReporters)
    {
        Player = new PlayerResponse(item.Player);
        RegisteredAt = item.Player.CreatedAt;
        GamesTotal = item.GamesTotal;
        IsNewWithoutGames = item.IsNewWithoutGames(now);
        // Every report shares the item's mentioned-players map.
        Reports = item.Reports.Select(r => new ReportDetailsResponse(r, item.MentionedPlayers)).ToList();
        // Counts reports per reason, keyed by the enum name. For example, reasons A, A, B give
        // {"A": 2, "B": 1}.
        Reasons = item.Reports.GroupBy(r => r.Reason).ToDictionary(g => g.Key.ToString(), g => g.Count());
        ReportersCount = item.ReportersCount;
        LastAt = item.LastAt;
        ChatMessages = item.ChatMessages
            .Select(m => new ModerationChatMessageResponse(m, autoHideReporters, item.MentionedPlayers)).ToList();
        // History entries get a report count of 0.
        History = item.History.Select(d => new ModerationDecisionResponse(d, 0)).ToList();
        ActiveBan = ChatBanResponse.From(item.ActiveBan);
        // Geo and private message counts are taken separately from the item's Purgeable pair.
        GeoMessagesCount = item.Purgeable.Geo;
        PrivateMessagesCount = item.Purgeable.Private;
    }

    public PlayerResponse Player { get; set; } = null!;
    public DateTime RegisteredAt { get; set; }
    public int GamesTotal { get; set; }
    public bool IsNewWithoutGames { get; set; }
    public List<ReportDetailsResponse> Reports { get; set; } = [];
    public Dictionary<string, int> Reasons { get; set; } = [];
    public int ReportersCount { get; set; }
    public DateTime LastAt { get; set; }
    public List<ModerationChatMessageResponse> ChatMessages { get; set; } = [];
    public List<ModerationDecisionResponse> History { get; set; } = [];
    public ChatBanResponse? ActiveBan { get; set; }
    public int GeoMessagesCount { get; set; }
    public int PrivateMessagesCount { get; set; }
}

public class PlayerBanResponse
{
    /// <summary>
    /// ban.Decision must be non-null here because Source is read through it, while DecisionId comes
    /// from the ban itself.
    /// </summary>
    public PlayerBanResponse(PlayerBanModel ban)
    {
        Id = ban.Id;
        Player = new PlayerResponse(ban.Player);
        Scope = ban.Scope;
        Reason = ban.Reason;
        Comment = ban.Comment;
        Until = ban.Until;
        CreatedAt = ban.CreatedAt;
        // The ban's creator is reported as Moderator.
        Moderator = new PlayerResponse(ban.CreatedBy);
        DecisionId = ban.DecisionId;
        Source = ban.Decision.Source;
    }

    public int Id { get; set; }
    public PlayerResponse Player { get; set; } = null!;
    public BanScope Scope { get; set; }
    public ReportReason Reason { get; set; }
    public string? Comment { get; set; }
    public DateTime? Until { get; set; }
    public DateTime CreatedAt { get; set; }
    public PlayerResponse Moderator { get; set; } = null!;
    public int DecisionId { get; set; }
    public DecisionSource Source { get; set; }
}

public class ModerationSettingsResponse
{
    /// <summary>
    /// Combines the moderator's stored preference with the threshold supplied by the caller.
    /// </summary>
    public ModerationSettingsResponse(ModeratorSettingsModel settings, int autoHideReporters)
    {
        TelegramNotify = settings.TelegramNotify;
        AutoHideReporters = autoHideReporters; // server setting, read-only here
    }

    public bool TelegramNotify { get; set; }
    public int AutoHideReporters { get; set; }
}
