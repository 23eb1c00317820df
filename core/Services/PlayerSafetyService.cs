/*
 * Handles blocks between players and reports against players. BlockAsync and UnblockAsync add or
 * delete one block row, then pass both players to resolver.Forget. ReportAsync validates the draft
 * and gathers the reported message with up to three of the target's earlier messages. It saves the
 * report and, if asked, blocks the target. For a geo chat report it recounts that message's open
 * reports and broadcasts the message as hidden once enough distinct players have reported it.
 * Finally it messages the opted-in moderators on Telegram. RecountAsync is internal and static and
 * takes the context as a parameter, so it needs no service instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using ALDENO.Configuration;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Messages;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

/// <summary>
/// Expected refusals (self, unknown player, missing comment, message not matching the target) come
/// back as a SafetyError value rather than as exceptions.
/// </summary>
public class PlayerSafetyService(AldenoDbContext db, IGeoChatReaderResolver resolver, IChatLiveBroadcaster live, ITelegramBotClient telegram,
    AldenoConfiguration configuration, TimeProvider time, ILogger<PlayerSafetyService> logger) : IPlayerSafetyService
{
    /// <summary>How many of the target's earlier messages in the same chat are kept with a report.</summary>
    private const int AttachedCount = 3;

    /// <summary>
    /// Returns the blocks made by userId, newest first by Id, with each blocked player's hands and
    /// images loaded. The entities are not tracked, and the split query runs each include as its
    /// own SQL query.
    /// </summary>
    public async Task<IEnumerable<PlayerBlockModel>> GetBlockedAsync(int userId, CancellationToken cancellationToken = default) =>
        await db.Set<PlayerBlockModel>().AsNoTracking().AsSplitQuery()
            .Include(b => b.Blocked).ThenInclude(p => p.Hands)
            .Include(b => b.Blocked).ThenInclude(p => p.Images)
            .Where(b => b.BlockerId == userId).OrderByDescending(b => b.Id).ToListAsync(cancellationToken);

    public async Task<SafetyError> BlockAsync(int userId, int playerId, CancellationToken cancellationToken = default)
    {
        // Blocking yourself is refused before any database access.
        if (userId == playerId) return SafetyError.Self;
        // Only the blocked player's existence is checked; the blocker's id is used as given.
        if (!await db.Players.AnyAsync(p => p.Id == playerId, cancellationToken)) return SafetyError.NotFound;
        // An existing block is left as it is, so blocking twice returns None both times and stores
        // one row.
        if (!await db.Set<PlayerBlockModel>().AnyAsync(b => b.BlockerId == userId && b.BlockedId == playerId, cancellationToken))
        {
            db.Add(new PlayerBlockModel { BlockerId = userId, BlockedId = playerId, CreatedAt = time.GetUtcNow().UtcDateTime });
            await db.SaveChangesAsync(cancellationToken);
        }
        // Forget runs even when the block already existed.
        Forget(userId, playerId);
        return SafetyError.None;
    }

    public async Task<SafetyError> UnblockAsync(int userId, int playerId, CancellationToken cancellationToken = default)
    {
        if (userId == playerId) return SafetyError.Self;
        // Deletes in the database without loading anything. When no row matches, nothing happens
        // and the call still returns None, including for unknown players.
        await db.Set<PlayerBlockModel>().Where(b => b.BlockerId == userId && b.BlockedId == playerId).ExecuteDeleteAsync(cancellationToken);
        Forget(userId, playerId);
        return SafetyError.None;
    }

    public async Task<ReportOutcome> ReportAsync(int reporterId, ReportDraft draft, CancellationToken cancellationToken = default)
    {
        var targetId = draft.TargetPlayerId;
        // Reporting yourself is refused before any query.
        if (targetId == reporterId) return new(SafetyError.Self, null, false);
        var target = await db.Players.AsNoTracking().FirstOrDefaultAsync(p => p.Id == targetId, cancellationToken);
        if (target is null) return new(SafetyError.NotFound, null, false);
        // A blank or whitespace-only comment is stored as null; any other comment is trimmed.
        var comment = string.IsNullOrWhiteSpace(draft.Comment) ? null : draft.Comment.Trim();
        // The Other reason is the only one that requires a comment.
        if (draft.Reason == ReportReason.Other && comment is null) return new(SafetyError.OtherNeedsComment, null, false);

        // The reported message and the target's messages just before it in the same chat, newest first.
        List<MessageSnapshot> messages = [];
        // For geo chat, this takes at most AttachedCount + 1 = 4 messages sent by the target with
        // an Id up to the reported one, filtered by sender and id only.
        if (draft.Context == ReportContext.GeoChat && draft.MessageId is int geoId)
        {
            messages = await db.Set<GeoChatMessageModel>().Where(m => m.SenderId == targetId && m.Id <= geoId).OrderByDescending(m => m.Id)
                .Take(AttachedCount + 1).Select(m => new MessageSnapshot { Id = m.Id, SenderId = m.SenderId, Content = m.Content, SentAt = m.SentAt })
                .ToListAsync(cancellationToken);
        }
        else if (draft.Context == ReportContext.PrivateMessage && draft.MessageId is int privateId)
        {
            // For a private message, only messages the target sent to the reporter qualify, so a
            // reporter can cite only messages addressed to them.
            messages = await db.Set<PrivateMessagesModel>().Where(m => m.SenderId == targetId && m.RecipientId == reporterId && m.Id <= privateId)
                .OrderByDescending(m => m.Id).Take(AttachedCount + 1)
                .Select(m => new MessageSnapshot { Id = m.Id, SenderId = m.SenderId, Content = m.Content, SentAt = m.SentAt })
                .ToListAsync(cancellationToken);
        }
        // Profile reports never keep a message id, even when the draft carries one.
        var messageId = draft.Context == ReportContext.Profile ? null : draft.MessageId;
        // The newest fetched message must be the reported one. Example: reporting id 50 when the
        // target's latest message at or below 50 is 47 gives 47 ≠ 50, so the result is
        // NotParticipant. A non-profile draft without a MessageId leaves the list empty and is
        // refused the same way.
        if (draft.Context != ReportContext.Profile && (messages.Count == 0 || messages[0].Id != messageId))
        {
            return new(SafetyError.NotParticipant, null, false);
        }

        // The snapshot is the reported message; the rest are reversed to oldest first. Example:
        // fetched ids 50, 47, 40, 33 give snapshot 50 and attached 33, 40, 47. Profile reports
        // have neither.
        var report = new ReportModel
        {
            ReporterId = reporterId, TargetPlayerId = targetId, Context = draft.Context, MessageId = messageId,
            MessageSnapshot = messages.FirstOrDefault(), AttachedMessages = messages.Count > 1 ? messages.Skip(1).Reverse().ToList() : null,
            Reason = draft.Reason, Comment = comment, AlsoBlocked = draft.AlsoBlock, CreatedAt = time.GetUtcNow().UtcDateTime,
        };
        db.Add(report);
        // The report must be saved before the recount, because RecountAsync reads open reports
        // from the database. Saving also fills report.Id for the log message in
        // NotifyModeratorsAsync.
        await db.SaveChangesAsync(cancellationToken);
        if (draft.AlsoBlock)
        {
            // The result is not checked: the target exists and differs from the reporter, so
            // BlockAsync would return None. It also calls Forget for both players.
            await BlockAsync(reporterId, targetId, cancellationToken);
        }
        // True whenever a block exists now, including one made earlier without AlsoBlock.
        var blocked = await db.Set<PlayerBlockModel>().AnyAsync(b => b.BlockerId == reporterId && b.BlockedId == targetId, cancellationToken);

        if (report.Context == ReportContext.GeoChat)
        {
            // MessageId is non-null here because a geo chat report only gets past the check above
            // with a matching message.
            var hidden = await RecountAsync(db, [report.MessageId!.Value], configuration.ReportsAutoHideReporters, cancellationToken);
            if (hidden.Count > 0)
            {
                // Only messages that have just crossed the threshold are broadcast, so later
                // reports on an already hidden message send nothing.
                await live.GeoChatMessagesHiddenAsync(hidden, targetId, cancellationToken);
            }
        }
        await NotifyModeratorsAsync(report, target, cancellationToken);
        return new(SafetyError.None, report, blocked);
    }

    /// <summary>
    /// Sets the open report counts of the geo chat messages from their open reports; gives the messages that reached
    /// hideFrom reporters by this count.
    /// </summary>
    internal static async Task<List<int>> RecountAsync(AldenoDbContext db, IReadOnlyCollection<int> messageIds, int hideFrom,
        CancellationToken cancellationToken)
    {
        // Loads, in one query, the message id and reporter of every undecided geo chat report on
        // the given messages.
        var open = await db.Set<ReportModel>()
            .Where(r => r.Context == ReportContext.GeoChat && r.DecisionId == null && r.MessageId != null && messageIds.Contains(r.MessageId.Value))
            .Select(r => new { Id = r.MessageId!.Value, r.ReporterId }).ToListAsync(cancellationToken);
        var hidden = new List<int>();
        // Distinct makes a repeated id count only once.
        foreach (var id in messageIds.Distinct())
        {
            var reports = open.Where(r => r.Id == id).ToList();
            // A player who reports one message twice adds 2 to OpenReports but only 1 to
            // OpenReporters, and only OpenReporters decides hiding.
            var reporters = reports.Select(r => r.ReporterId).Distinct().Count();
            // The previous OpenReporters value is read before it is overwritten. A message that
            // does not exist reads as 0, and the update below then changes no row.
            var before = await db.Set<GeoChatMessageModel>().Where(m => m.Id == id).Select(m => m.OpenReporters).FirstOrDefaultAsync(cancellationToken);
            // Writes straight to the database, bypassing the change tracker.
            await db.Set<GeoChatMessageModel>().Where(m => m.Id == id).ExecuteUpdateAsync(s => s
                .SetProperty(m => m.OpenReports, reports.Count).SetProperty(m => m.OpenReporters, reporters), cancellationToken);
            // Only an upward crossing counts. Example: with hideFrom 3, going from 2 to 3
            // reporters hides the message, while going from 3 to 4 does not. With hideFrom 0 or
            // below, before is never smaller, so nothing is ever returned.
            if (before < hideFrom && reporters >= hideFrom)
            {
                hidden.Add(id);
            }
        }
        return hidden;
    }

    /// <summary>Tells the chat moderators who asked for it about the report on their Telegram.</summary>
    private async Task NotifyModeratorsAsync(ReportModel report, PlayerModel target, CancellationToken cancellationToken)
    {
        // Recipients are players who have a Telegram user id, hold the Admin or SupportAdmin role,
        // and have a moderator settings row with TelegramNotify set.
        var chats = await db.Players
            .Where(p => p.TelegramUserId != null && p.Roles.Any(r => r.Role == Role.Admin || r.Role == Role.SupportAdmin)
                && db.Set<ModeratorSettingsModel>().Any(s => s.PlayerId == p.Id && s.TelegramNotify))
            .Select(p => p.TelegramUserId!.Value).ToListAsync(cancellationToken);
        // The comment follows a colon, and the reported message's content goes in «» on a new line
        // when there is a snapshot.
        var text = $"New report on {target.GetDisplayName()} ({report.Reason}, {report.Context})"
            + (report.Comment is null ? "" : $": {report.Comment}")
            + (report.MessageSnapshot is null ? "" : $"\n«{report.MessageSnapshot.Content}»");
        foreach (var chatId in chats)
        {
            // Each chat is sent to on its own. A failure is logged and the loop continues, so one
            // unreachable chat neither stops the rest nor fails the report, which is already
            // saved.
            try
            {
                await telegram.SendMessage(chatId, text, cancellationToken: cancellationToken);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Report {ReportId} was not sent to the Telegram chat {ChatId}", report.Id, chatId);
            }
        }
    }

    /// <summary>
    /// Both sides are passed to resolver.Forget, since a block concerns both players.
    /// </summary>
    private void Forget(int userId, int playerId)
    {
        resolver.Forget(userId);
        resolver.Forget(playerId);
    }
}
