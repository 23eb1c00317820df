/*
 * These are the response shapes for chat moderation. One gives a ban's scope, reason, comment and
 * end time. The other gives a geo-chat moderation mark with its open report count, its hidden flag
 * and the author's ban, if there is one.
 */
using ALDENO.Messages;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public class ChatBanResponse
{
    public ChatBanResponse(PlayerBan ban)
    {
        Scope = ban.Scope;
        Reason = ban.Reason;
        Comment = ban.Comment;
        Until = ban.Until;
    }

    public BanScope Scope { get; set; }
    public ReportReason Reason { get; set; }
    public string? Comment { get; set; }
    public DateTime? Until { get; set; }

    /// <summary>
    /// Returns null for a missing ban, so a mark without a ban gives a null AuthorBan.
    /// </summary>
    public static ChatBanResponse? From(PlayerBan? ban) => ban == null ? null : new ChatBanResponse(ban);
}

public class GeoChatModerationResponse
{
    public GeoChatModerationResponse(GeoChatModerationMark mark)
    {
        OpenReports = mark.OpenReports;
        AutoHidden = mark.AutoHidden;
        AuthorBan = ChatBanResponse.From(mark.AuthorBan);
    }

    public int OpenReports { get; set; }
    public bool AutoHidden { get; set; }
    public ChatBanResponse? AuthorBan { get; set; }
}
