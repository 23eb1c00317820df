/*
 * Runs player moderation. It builds a queue of reported players with their recent chat, bans and
 * history, records decisions that may ban a player and remove their messages, reverts decisions,
 * lifts bans and keeps moderator settings. A decision closes every open report on its target, and
 * the geo chat messages it removes get the decision's CreatedAt as DeletedAt, which is how
 * RevertAsync finds them again. Deciding and reverting recount the reported messages against the
 * auto-hide threshold. Deciding, reverting and lifting forget the target in the reader resolver
 * and push ban changes to live clients.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.Configuration;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Messages;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

public class ModerationService(AldenoDbContext db, IGeoChatReaderResolver resolver, IChatLiveBroadcaster live,
    AldenoConfiguration configuration, TimeProvider time) : IModerationService
{
    /// <summary>How many of the player's latest geo chat messages the queue shows.</summary>
    private const int RecentMessages = 20;

    /// <summary>Whole milliseconds, so a time written twice (a decision and the messages it removed) compares equal.</summary>
    private DateTime Now
    {
        get
        {
            var now = time.GetUtcNow().UtcDateTime;
            // Drops the part below one millisecond; there are 10,000 ticks per millisecond. For
            // example, 10:00:00.1234567 becomes 10:00:00.1230000.
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
        }
    }

    private IQueryable<PlayerModel> Players => db.Players.AsNoTracking().AsSplitQuery().Include(p => p.Hands).Include(p => p.Images);

    private IQueryable<ModerationDecisionModel> Decisions => db.Set<ModerationDecisionModel>().AsNoTracking().AsSplitQuery()
        .Include(d => d.Moderator).ThenInclude(p => p!.Hands).Include(d => d.Moderator).ThenInclude(p => p!.Images)
        .Include(d => d.Target).ThenInclude(p => p!.Hands).Include(d => d.Target).ThenInclude(p => p!.Images);

    /// <summary>
    /// The bans in force at the given time, with their player, their creator and the decision
    /// loaded.
    /// </summary>
    private IQueryable<PlayerBanModel> BansInForce(DateTime now) => db.Set<PlayerBanModel>().AsNoTracking().AsSplitQuery().InForce(now)
        .Include(b => b.Player).ThenInclude(p => p.Hands).Include(b => b.Player).ThenInclude(p => p.Images)
        .Include(b => b.CreatedBy).ThenInclude(p => p.Hands).Include(b => b.CreatedBy).ThenInclude(p => p.Images)
        .Include(b => b.Decision);

    public async Task<IEnumerable<ModerationQueueItem>> GetQueueAsync(CancellationToken cancellationToken = default)
    {
        var now = Now;
        // Open reports are those without a decision, newest first; grouping them by target gives
        // one queue item per reported player.
        var open = await db.Set<ReportModel>().AsNoTracking().AsSplitQuery()
            .Include(r => r.Reporter).ThenInclude(p => p.Hands).Include(r => r.Reporter).ThenInclude(p => p.Images)
            .Where(r => r.DecisionId == null).OrderByDescending(r => r.Id).ToListAsync(cancellationToken);
        var items = new List<ModerationQueueItem>();
        foreach (var reports in open.GroupBy(r => r.TargetPlayerId))
        {
            var id = reports.Key;
            var player = await Players.FirstAsync(p => p.Id == id, cancellationToken);
            var chat = await db.Set<GeoChatMessageModel>().AsNoTracking().Where(m => m.SenderId == id).OrderByDescending(m => m.Id)
                .Take(RecentMessages).ToListAsync(cancellationToken);
            var bans = await db.Set<PlayerBanModel>().AsNoTracking().InForce(now).Where(b => b.PlayerId == id).ToListAsync(cancellationToken);
            var ban = PlayerBan.Widest(bans, null);
            // Mentioned ids are collected from the reports' snapshots (attached messages and the
            // reported message) and from the recent chat, so that the mentioned players can be
            // shown. OfType drops null snapshots.
            var mentionIds = reports.SelectMany(r => (r.AttachedMessages ?? []).Append(r.MessageSnapshot)).OfType<MessageSnapshot>()
                .Select(s => s.Content).Concat(chat.Select(m => m.Content)).SelectMany(MentionParser.Parse).Distinct().ToList();
            items.Add(new ModerationQueueItem
            {
                Player = player,
                GamesTotal = player.Hands.Sum(h => h.Games),
                Reports = reports.ToList(),
                MentionedPlayers = await Players.Where(p => mentionIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, cancellationToken),
                ReportersCount = reports.Select(r => r.ReporterId).Distinct().Count(),
                LastAt = reports.Max(r => r.CreatedAt),
                ChatMessages = chat,
                History = await Decisions.Where(d => d.TargetId == id).OrderByDescending(d => d.Id).ToListAsync(cancellationToken),
                ActiveBan = ban is null ? null : PlayerBan.From(ban),
                Purgeable = new(await db.Set<GeoChatMessageModel>().CountAsync(m => m.SenderId == id && m.DeletedAt == null, cancellationToken),
                    await db.Set<PrivateMessagesModel>().CountAsync(m => m.SenderId == id, cancellationToken)),
            });
        }
        return items;
    }

    public async Task<DecisionOutcome> DecideAsync(int moderatorId, DecisionDraft draft, CancellationToken cancellationToken = default)
    {
        var targetId = draft.TargetPlayerId;
        // The checks run in this order: the target exists, the draft's own rules, the message
        // belongs to the target, no ban conflict, and the reports are not already ruled on.
        if (!await db.Players.AnyAsync(p => p.Id == targetId, cancellationToken)) return new(ModerationError.PlayerNotFound);
        var error = Check(draft);
        if (error != ModerationError.None) return new(error);
        if (draft.MessageId is int messageId
            && !await db.Set<GeoChatMessageModel>().AnyAsync(m => m.Id == messageId && m.SenderId == targetId, cancellationToken))
        {
            return new(ModerationError.MessageNotFound);
        }

        var now = Now;
        if (draft.Action == ModerationAction.ChatBan
            && PlayerBan.Widest(await BansInForce(now).Where(b => b.PlayerId == targetId).ToListAsync(cancellationToken), BanScope.Both) is { } inForce)
        {
            return new(ModerationError.Conflict, ExistingBan: inForce);
        }
        // The open reports are read before they are closed below, so their messages can be
        // recounted afterwards.
        var openReports = await db.Set<ReportModel>().Where(r => r.TargetPlayerId == targetId && r.DecisionId == null)
            .Select(r => new { r.Context, r.MessageId }).ToListAsync(cancellationToken);
        // A ruling from the queue finds no open reports when another moderator has ruled on them first.
        if (draft.Source == DecisionSource.Reports && openReports.Count == 0
            && await Decisions.Where(d => d.TargetId == targetId && d.RevertedAt == null && d.Action != ModerationAction.LiftBan)
                .OrderByDescending(d => d.Id).FirstOrDefaultAsync(cancellationToken) is { } existing)
        {
            return new(ModerationError.Conflict, Existing: existing);
        }

        var decision = new ModerationDecisionModel
        {
            CreatedAt = now, ModeratorId = moderatorId, TargetId = targetId, Action = draft.Action, Reason = draft.Reason, Comment = draft.Comment,
            Until = draft.Term is { } term ? now + term : null, Purge = draft.Purge, MessageId = draft.MessageId, Source = draft.Source,
        };
        db.Add(decision);
        // The decision is saved first so that its Id exists for the ban and the closed reports.
        await db.SaveChangesAsync(cancellationToken);
        PlayerBanModel? ban = null;
        if (draft.Action == ModerationAction.ChatBan)
        {
            ban = new PlayerBanModel
            {
                PlayerId = targetId, Scope = BanScope.Both, Reason = draft.Reason!.Value, Comment = draft.Comment, Until = decision.Until,
                CreatedAt = now, CreatedById = moderatorId, DecisionId = decision.Id,
            };
            db.Add(ban);
        }

        // The removed geo chat messages keep the decision's time, so a revert finds them again.
        var geo = db.Set<GeoChatMessageModel>().Where(m => m.SenderId == targetId && m.DeletedAt == null);
        // A message purge picks that single message, and only if it belongs to the target and is
        // still undeleted; the all-geo and all-messages purges pick every undeleted geo chat
        // message.
        var removed = draft.Purge switch
        {
            ModerationPurge.Message => await geo.Where(m => m.Id == draft.MessageId).Select(m => m.Id).ToListAsync(cancellationToken),
            ModerationPurge.AllGeoMessages or ModerationPurge.AllMessages => await geo.Select(m => m.Id).ToListAsync(cancellationToken),
            _ => [],
        };
        await db.Set<GeoChatMessageModel>().Where(m => removed.Contains(m.Id)).ExecuteUpdateAsync(s => s.SetProperty(m => m.DeletedAt, now), cancellationToken);
        // Private messages are deleted outright. RevertAsync only restores geo chat messages, so
        // these cannot come back.
        var privateRemoved = draft.Purge is ModerationPurge.AllPrivateMessages or ModerationPurge.AllMessages
            ? await db.Set<PrivateMessagesModel>().Where(m => m.SenderId == targetId).ExecuteDeleteAsync(cancellationToken)
            : 0;
        // For example, 3 geo chat messages and 5 private messages give 8.
        decision.DeletedMessages = removed.Count + privateRemoved;
        // Every open report on the target is closed, and the count is returned in the outcome.
        var closed = await db.Set<ReportModel>().Where(r => r.TargetPlayerId == targetId && r.DecisionId == null)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.DecisionId, decision.Id), cancellationToken);
        // This second save writes DeletedMessages and the new ban.
        await db.SaveChangesAsync(cancellationToken);
        // Auto-hide is recounted for the distinct geo chat message ids of the reports that were
        // just closed.
        await PlayerSafetyService.RecountAsync(db, ReportedMessages(openReports.Select(r => (r.Context, r.MessageId))),
            configuration.ReportsAutoHideReporters, cancellationToken);

        resolver.Forget(targetId);
        if (ban != null)
        {
            await live.GeoChatBanAsync(targetId, PlayerBan.From(ban), cancellationToken);
        }
        if (removed.Count > 0)
        {
            await live.GeoChatMessagesHiddenAsync(removed, null, cancellationToken);
        }
        // The decision is reloaded with the moderator and target loaded.
        return new(ModerationError.None, await Decisions.FirstAsync(d => d.Id == decision.Id, cancellationToken), closed);
    }

    public async Task<ModerationError> RevertAsync(int moderatorId, int decisionId, CancellationToken cancellationToken = default)
    {
        var decision = await db.Set<ModerationDecisionModel>().FirstOrDefaultAsync(d => d.Id == decisionId, cancellationToken);
        if (decision is null) return ModerationError.DecisionNotFound;
        // Both an already reverted decision and a lift decision are refused.
        if (decision.RevertedAt != null || decision.Action == ModerationAction.LiftBan) return ModerationError.NotRevertable;

        var now = Now;
        decision.RevertedAt = now;
        decision.RevertedById = moderatorId;
        // Only this decision's bans that are not yet lifted are lifted; the count tells whether a
        // ban change must be pushed.
        var lifted = await db.Set<PlayerBanModel>().Where(b => b.DecisionId == decisionId && b.LiftedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.LiftedAt, now), cancellationToken);
        // Messages are restored only if their DeletedAt equals the decision time exactly, which
        // the millisecond truncation of Now makes possible. Messages removed at any other time
        // stay hidden.
        await db.Set<GeoChatMessageModel>().Where(m => m.SenderId == decision.TargetId && m.DeletedAt == decision.CreatedAt)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.DeletedAt, (DateTime?)null), cancellationToken);
        // The report keys are read before the reports are reopened, so they can be recounted
        // afterwards.
        var reopened = await db.Set<ReportModel>().Where(r => r.DecisionId == decisionId).Select(r => new { r.Context, r.MessageId })
            .ToListAsync(cancellationToken);
        await db.Set<ReportModel>().Where(r => r.DecisionId == decisionId)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.DecisionId, (int?)null), cancellationToken);
        // This saves RevertedAt and RevertedById on the tracked decision.
        await db.SaveChangesAsync(cancellationToken);
        await PlayerSafetyService.RecountAsync(db, ReportedMessages(reopened.Select(r => (r.Context, r.MessageId))),
            configuration.ReportsAutoHideReporters, cancellationToken);

        resolver.Forget(decision.TargetId);
        if (lifted > 0)
        {
            await PushBanAsync(decision.TargetId, now, cancellationToken);
        }
        return ModerationError.None;
    }

    public async Task<IEnumerable<(ModerationDecisionModel, int)>> GetJournalAsync(int? before, int take, CancellationToken cancellationToken = default)
    {
        // The page is ordered by id and starts below before. Report counts per decision come from
        // one grouped query, and a decision with no reports gets 0.
        var page = await Decisions.Where(d => before == null || d.Id < before).OrderByDescending(d => d.Id).Take(take).ToListAsync(cancellationToken);
        var ids = page.Select(d => d.Id).ToList();
        var counts = await db.Set<ReportModel>().Where(r => r.DecisionId != null && ids.Contains(r.DecisionId.Value))
            .GroupBy(r => r.DecisionId!.Value).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(g => g.Key, g => g.Count, cancellationToken);
        return page.Select(d => (d, counts.GetValueOrDefault(d.Id))).ToList();
    }

    public async Task<IEnumerable<PlayerBanModel>> GetActiveBansAsync(CancellationToken cancellationToken = default) =>
        await BansInForce(Now).OrderByDescending(b => b.Id).ToListAsync(cancellationToken);

    public async Task<ModerationError> LiftBanAsync(int moderatorId, int playerId, BanScope scope, CancellationToken cancellationToken = default)
    {
        var now = Now;
        // Scope Both lifts bans of every scope; any other scope lifts only bans of exactly that
        // scope.
        var lifting = await db.Set<PlayerBanModel>().InForce(now).Where(b => b.PlayerId == playerId && (scope == BanScope.Both || b.Scope == scope))
            .ToListAsync(cancellationToken);
        if (lifting.Count == 0) return ModerationError.NoBanToLift;

        lifting.ForEach(b => b.LiftedAt = now);
        // The lift is recorded as a LiftBan decision, which RevertAsync refuses to revert.
        db.Add(new ModerationDecisionModel
        {
            CreatedAt = now, ModeratorId = moderatorId, TargetId = playerId, Action = ModerationAction.LiftBan, Source = DecisionSource.Admin,
        });
        await db.SaveChangesAsync(cancellationToken);
        resolver.Forget(playerId);
        await PushBanAsync(playerId, now, cancellationToken);
        return ModerationError.None;
    }

    public async Task<ModeratorSettingsModel> GetSettingsAsync(int moderatorId, CancellationToken cancellationToken = default) =>
        await db.Set<ModeratorSettingsModel>().AsNoTracking().FirstOrDefaultAsync(s => s.PlayerId == moderatorId, cancellationToken)
        ?? new ModeratorSettingsModel { PlayerId = moderatorId };

    public async Task<ModeratorSettingsModel> SetSettingsAsync(int moderatorId, bool telegramNotify, CancellationToken cancellationToken = default)
    {
        var settings = await db.Set<ModeratorSettingsModel>().FirstOrDefaultAsync(s => s.PlayerId == moderatorId, cancellationToken);
        if (settings is null)
        {
            settings = new ModeratorSettingsModel { PlayerId = moderatorId };
            db.Add(settings);
        }
        settings.TelegramNotify = telegramNotify;
        await db.SaveChangesAsync(cancellationToken);
        return settings;
    }

    /// <summary>The rules of the draft alone: a ban needs a reason, "Other" a comment, a term goes with a ban only, a purge
    /// not with "no violation", the message purge needs a message; a lift is not ruled here.</summary>
    private static ModerationError Check(DecisionDraft draft)
    {
        if (draft.Action == ModerationAction.ChatBan && draft.Reason is null) return ModerationError.BanNeedsReason;
        if (draft.Reason == ReportReason.Other && string.IsNullOrWhiteSpace(draft.Comment)) return ModerationError.OtherNeedsComment;
        // LiftBan is always rejected here, because lifts go through LiftBanAsync.
        var bad = draft.Action == ModerationAction.LiftBan
            || (draft.Term != null && draft.Action != ModerationAction.ChatBan)
            || (draft.Purge != ModerationPurge.NoMessage && draft.Action == ModerationAction.NoViolation)
            || (draft.Purge == ModerationPurge.Message && draft.MessageId is null);
        return bad ? ModerationError.BadCombination : ModerationError.None;
    }

    private static List<int> ReportedMessages(IEnumerable<(ReportContext Context, int? MessageId)> reports) =>
        reports.Where(r => r.Context == ReportContext.GeoChat && r.MessageId != null).Select(r => r.MessageId!.Value).Distinct().ToList();

    /// <summary>Pushes the player's geo chat ban in force after a change, or null when none is left.</summary>
    private async Task PushBanAsync(int playerId, DateTime now, CancellationToken cancellationToken)
    {
        var left = PlayerBan.Widest(await db.Set<PlayerBanModel>().AsNoTracking().InForce(now).Where(b => b.PlayerId == playerId)
            .ToListAsync(cancellationToken), BanScope.GeoChat);
        // When no ban is left, null is pushed so clients clear the ban.
        await live.GeoChatBanAsync(playerId, left is null ? null! : PlayerBan.From(left), cancellationToken);
    }
}
