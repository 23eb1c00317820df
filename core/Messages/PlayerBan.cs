using ALDENO.Types;

namespace ALDENO.Messages;

/// <summary>A chat ban in force, as the feed, the status and the hub show it.</summary>
public record PlayerBan(BanScope Scope, ReportReason Reason, string? Comment, DateTime? Until);

/// <summary>The moderation state of a reader's own message: open reports, whether it is hidden by them, the author's ban.</summary>
public record GeoChatModerationMark(int OpenReports, bool AutoHidden, PlayerBan? AuthorBan);
