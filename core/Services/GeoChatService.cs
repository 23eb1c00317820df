/*
 * Runs a location-based chat: a feed and an unread status built from the messages a user may see,
 * sending behind a chain of checks, radius and read-mark changes, and activity counts around a
 * point. Whether a message is visible is decided per message by the reader resolver. VisibleAsync
 * walks messages newest first in batches of 200, so callers can stop once they have enough. After
 * a user's radius, read mark or stored location is written, resolver.Forget is called for that
 * user. New messages and seen marks are pushed to live clients through the broadcaster.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.Configuration;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Messages;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

public partial class GeoChatService(AldenoDbContext db, IGeoChatReaderResolver resolver, IChatLiveBroadcaster live,
    AldenoConfiguration configuration, TimeProvider time) : IGeoChatService
{
    /// <summary>Messages read from the database at a time while looking for the visible ones.</summary>
    private const int Batch = 200;

    [GeneratedRegex(@"https?://|www\.|\bt\.me/", RegexOptions.IgnoreCase)]
    private static partial Regex Link();

    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// A read-only query that loads the sender's hands and images and each mention's player. The
    /// split query sends one SQL query per included collection instead of a single wide join.
    /// </summary>
    private IQueryable<GeoChatMessageModel> Messages => db.Set<GeoChatMessageModel>().AsNoTracking().AsSplitQuery()
        .Include(m => m.Sender).ThenInclude(p => p.Hands)
        .Include(m => m.Sender).ThenInclude(p => p.Images)
        .Include(m => m.Mentions).ThenInclude(m => m.Player);

    public async Task<GeoChatFeedPage> GetFeedAsync(int userId, Point? position, int? before, int take, CancellationToken cancellationToken = default)
    {
        // For example, a take of 0 becomes 1 and a take of 500 becomes 100.
        take = Math.Clamp(take, 1, 100);
        if (position != null)
        {
            // The position is stored before the reader state is read, so the visibility checks
            // below already use the new location.
            await StoreLocationAsync(userId, position, cancellationToken);
        }
        var reader = await resolver.GetReaderStateAsync(userId, cancellationToken);
        var items = new List<GeoChatFeedItem>();
        // Newest first until one more than a page is found, which tells that older ones remain.
        await foreach (var (message, view) in VisibleAsync(userId, m => before == null || m.Id < before, cancellationToken))
        {
            items.Add(new GeoChatFeedItem(message, view));
            if (items.Count > take)
            {
                break;
            }
        }
        var hasMore = items.Count > take;
        // For example, with take 20 and 21 items found, hasMore is true and the 20 newest are
        // kept, then reversed so the page runs oldest to newest.
        var page = items.Take(take).Reverse().ToList();
        return new GeoChatFeedPage(page, hasMore, reader, reader.Ban);
    }

    public async Task<GeoChatSendResult> SendAsync(int userId, string content, Point? position, CancellationToken cancellationToken = default)
    {
        // Null content becomes an empty string, which CheckAsync rejects as Empty.
        content = content?.Trim() ?? string.Empty;
        var error = await CheckAsync(userId, content, position, cancellationToken);
        if (error != GeoChatError.None)
        {
            // When a check fails, nothing is stored and the result carries no message.
            return new GeoChatSendResult(error, null!);
        }

        // Mention ids are deduplicated, and only ids of existing players become mention rows;
        // other ids stay in the text only.
        var mentioned = MentionParser.Parse(content).Distinct().ToList();
        var known = await db.Players.Where(p => mentioned.Contains(p.Id)).Select(p => p.Id).ToListAsync(cancellationToken);
        var message = new GeoChatMessageModel
        {
            SenderId = userId, Content = content, SentAt = Now, Position = position!,
            Mentions = mentioned.Where(known.Contains).Select(id => new GeoChatMentionModel { PlayerId = id }).ToList(),
        };
        db.Add(message);
        await db.SaveChangesAsync(cancellationToken);
        // The position cannot be null here, because CheckAsync returns NoPosition for a null
        // position.
        await StoreLocationAsync(userId, position!, cancellationToken);

        // The saved message is read back with its sender and mentions loaded, as both the
        // broadcast and the result need them.
        var stored = await Messages.FirstAsync(m => m.Id == message.Id, cancellationToken);
        await live.GeoChatMessageAsync(stored, cancellationToken);
        return new GeoChatSendResult(GeoChatError.None, stored);
    }

    public Task<GeoChatMessageView> ResolveAsync(GeoChatMessageModel message, int viewerId, CancellationToken cancellationToken = default) =>
        resolver.ResolveAsync(message, viewerId, cancellationToken);

    public async Task<GeoChatStatus> GetStatusAsync(int userId, CancellationToken cancellationToken = default)
    {
        var reader = await resolver.GetReaderStateAsync(userId, cancellationToken);
        bool hasNew = false, hasMention = false;
        // Only messages from others newer than the read mark count. The first one found sets
        // hasNew, and the walk stops at the first mention, since both flags are then settled; with
        // no mention, every matching message is resolved.
        await foreach (var (_, view) in VisibleAsync(userId, m => m.Id > reader.LastReadMessageId && m.SenderId != userId, cancellationToken))
        {
            hasNew = true;
            if (view.IsMention)
            {
                hasMention = true;
                break;
            }
        }
        return new GeoChatStatus(reader.EffectiveRadiusKm, reader.LastReadMessageId, hasMention, hasNew, reader.Ban);
    }

    public async Task<(GeoChatStatus status, GeoChatError error)> SetRadiusAsync(int userId, int radiusKm, CancellationToken cancellationToken = default)
    {
        // The all-radius value is allowed only for moderators. Any other value must be one of
        // GeoChatRules.RadiiKm, otherwise BadRadius is returned.
        var error = radiusKm == GeoChatRules.AllRadiusKm
            ? (await resolver.GetReaderStateAsync(userId, cancellationToken)).IsModerator ? GeoChatError.None : GeoChatError.AllRadius
            : GeoChatRules.RadiiKm.Contains(radiusKm) ? GeoChatError.None : GeoChatError.BadRadius;
        if (error == GeoChatError.None)
        {
            (await ReaderAsync(userId, cancellationToken)).RadiusKm = radiusKm;
            await db.SaveChangesAsync(cancellationToken);
            resolver.Forget(userId);
        }
        // The current status is returned on failure too, together with the error.
        return (await GetStatusAsync(userId, cancellationToken), error);
    }

    public async Task<GeoChatStatus> MarkReadAsync(int userId, int? upToId, CancellationToken cancellationToken = default)
    {
        // The highest message id, or 0 when there are no messages at all.
        var newest = await db.Set<GeoChatMessageModel>().MaxAsync(m => (int?)m.Id, cancellationToken) ?? 0;
        // The mark is capped at the newest id. For example, with newest 50, an upToId of 80 gives
        // 50, and a null upToId also gives 50.
        var upTo = Math.Min(upToId ?? newest, newest);
        var reader = await ReaderAsync(userId, cancellationToken);
        // The read mark only moves forward; a value at or below the current mark changes nothing.
        if (upTo > reader.LastReadMessageId)
        {
            // The messages of others that became read here, and were visible to the reader, count as seen.
            var from = reader.LastReadMessageId;
            var seen = new List<GeoChatMessageModel>();
            await foreach (var (message, _) in VisibleAsync(userId, m => m.Id > from && m.Id <= upTo && m.SenderId != userId && !m.IsSeen, cancellationToken))
            {
                seen.Add(message);
            }
            var ids = seen.Select(m => m.Id).ToList();
            // ExecuteUpdateAsync writes IsSeen directly in the database. The reader's new mark is
            // a tracked change and is saved separately on the next line.
            await db.Set<GeoChatMessageModel>().Where(m => ids.Contains(m.Id)).ExecuteUpdateAsync(s => s.SetProperty(m => m.IsSeen, true), cancellationToken);
            reader.LastReadMessageId = upTo;
            await db.SaveChangesAsync(cancellationToken);
            resolver.Forget(userId);
            // Each author gets one seen notification listing the ids of their messages that were
            // just seen.
            foreach (var byAuthor in seen.GroupBy(m => m.SenderId))
            {
                await live.GeoChatSeenAsync(byAuthor.Key, byAuthor.Select(m => m.Id).ToList(), cancellationToken);
            }
        }
        return await GetStatusAsync(userId, cancellationToken);
    }

    public async Task<GeoChatActivity> GetActivityAsync(Point? position, CancellationToken cancellationToken = default)
    {
        var since = Now.AddDays(-1);
        var hideFrom = configuration.ReportsAutoHideReporters;
        // Deleted messages are excluded, as are messages whose open reporter count has reached the
        // configured auto-hide threshold.
        var shown = db.Set<GeoChatMessageModel>().AsNoTracking().Where(m => m.DeletedAt == null && m.OpenReporters < hideFrom);
        if (position is null)
        {
            // Without a position, the counts cover the whole chat, and the radius in the result is
            // null.
            var today = shown.Where(m => m.SentAt >= since);
            return new GeoChatActivity(await today.CountAsync(cancellationToken), await today.Select(m => m.SenderId).Distinct().CountAsync(cancellationToken),
                await shown.MaxAsync(m => (DateTime?)m.SentAt, cancellationToken), null);
        }

        const int radius = GeoChatRules.DefaultRadiusKm;
        int count = 0;
        var authors = new HashSet<int>();
        DateTime? last = null;
        int? below = null;
        while (true)
        {
            // Distance cannot be filtered in this query, so batches of 200 are read newest first
            // and filtered in memory.
            var batch = await shown.Where(m => below == null || m.Id < below).OrderByDescending(m => m.Id).Take(Batch)
                .Select(m => new { m.Id, m.SenderId, m.SentAt, m.Position }).ToListAsync(cancellationToken);
            foreach (var m in batch.Where(m => Geocoding.DistanceMeters(position, m.Position) <= radius * 1000))
            {
                // When last is null, the comparison is false, so the first message in the circle
                // sets last; after that, last keeps the latest SentAt seen.
                last = last > m.SentAt ? last : m.SentAt;
                if (m.SentAt >= since)
                {
                    count++;
                    authors.Add(m.SenderId);
                }
            }
            // Older batches are read only while the last 24 hours or the newest message in the circle are not through.
            if (batch.Count < Batch || (batch[^1].SentAt < since && last != null))
            {
                break;
            }
            below = batch[^1].Id;
        }
        return new GeoChatActivity(count, authors.Count, last, radius);
    }

    public async Task<bool> HasNewMessagesAsync(int userId, CancellationToken cancellationToken = default) =>
        (await GetStatusAsync(userId, cancellationToken)).HasNewMessages;

    /// <summary>The rules a message must pass, in the order they are checked.</summary>
    private async Task<GeoChatError> CheckAsync(int userId, string content, Point? position, CancellationToken cancellationToken)
    {
        // The rules run in this order, and the first rule that fails decides the error.
        if ((await resolver.GetReaderStateAsync(userId, cancellationToken)).Ban != null) return GeoChatError.Restricted;
        if (content.Length == 0) return GeoChatError.Empty;
        if (content.Length > GeoChatRules.MaxLength) return GeoChatError.TooLong;
        if (MentionParser.Parse(content).Distinct().Count() > GeoChatRules.MaxMentions) return GeoChatError.TooManyMentions;
        if (position is null) return GeoChatError.NoPosition;
        // An effective radius of 0 closes the chat for sending.
        if ((await resolver.GetReaderStateAsync(userId, cancellationToken)).EffectiveRadiusKm == 0) return GeoChatError.ChatClosed;
        if (Link().IsMatch(content) && !await HasConfirmedGameAsync(userId, cancellationToken)) return GeoChatError.LinkNeedsActivity;

        // The sender's messages from the last hour, newest first, so lastHour[0] is the most
        // recent one.
        var lastHour = await db.Set<GeoChatMessageModel>().Where(m => m.SenderId == userId && m.SentAt > Now.AddHours(-1))
            .OrderByDescending(m => m.Id).Select(m => m.SentAt).ToListAsync(cancellationToken);
        // Sending is refused once MaxPerHour messages were sent in the last hour, or while the
        // latest message is newer than MinInterval.
        if (lastHour.Count >= GeoChatRules.MaxPerHour || (lastHour.Count > 0 && lastHour[0] > Now - GeoChatRules.MinInterval))
        {
            return GeoChatError.RateLimited;
        }
        var previous = await db.Set<GeoChatMessageModel>().Where(m => m.SenderId == userId).OrderByDescending(m => m.Id)
            .Select(m => m.Content).FirstOrDefaultAsync(cancellationToken);
        // Repeating the previous message, even with different letter case, is refused. A first
        // message has no previous one, so it always passes.
        return string.Equals(previous, content, StringComparison.OrdinalIgnoreCase) ? GeoChatError.Duplicate : GeoChatError.None;
    }

    private Task<bool> HasConfirmedGameAsync(int userId, CancellationToken cancellationToken) =>
        db.Set<GameModel>().AnyAsync(g => g.ConfirmDate != null && g.DiscardedById == null
            && (g.PlayerHand1.PlayerId == userId || g.PlayerHand2.PlayerId == userId), cancellationToken);

    /// <summary>The messages matching the filter that the user can see, newest first, read in batches.</summary>
    private async IAsyncEnumerable<(GeoChatMessageModel Message, GeoChatMessageView View)> VisibleAsync(int userId,
        System.Linq.Expressions.Expression<Func<GeoChatMessageModel, bool>> filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var reader = await resolver.GetReaderStateAsync(userId, cancellationToken);
        // The chat is open for reading when the radius is all-radius, or when it is positive and
        // the reader has a stored location.
        var open = reader.EffectiveRadiusKm >= GeoChatRules.AllRadiusKm || (reader.EffectiveRadiusKm > 0 && reader.HasLocation);
        int? below = null;
        while (true)
        {
            // The caller's filter runs in the database, and below pages past the oldest id of the
            // previous batch.
            var query = Messages.Where(filter).Where(m => m.DeletedAt == null && (below == null || m.Id < below));
            // A reader who sees no circle still sees their own messages.
            if (!open)
            {
                query = query.Where(m => m.SenderId == userId);
            }
            var batch = await query.OrderByDescending(m => m.Id).Take(Batch).ToListAsync(cancellationToken);
            foreach (var message in batch)
            {
                // Messages the resolver marks not visible are skipped, but they still count toward
                // the batch size and the paging.
                var view = await resolver.ResolveAsync(message, userId, cancellationToken);
                if (view.Visible)
                {
                    yield return (message, view);
                }
            }
            // A batch shorter than 200 means no older messages are left.
            if (batch.Count < Batch)
            {
                yield break;
            }
            below = batch[^1].Id;
        }
    }

    private async Task<GeoChatReaderModel> ReaderAsync(int userId, CancellationToken cancellationToken)
    {
        // The reader row is tracked, so callers change it and then call SaveChangesAsync.
        var reader = await db.Set<GeoChatReaderModel>().FirstOrDefaultAsync(r => r.PlayerId == userId, cancellationToken);
        if (reader is null)
        {
            reader = new GeoChatReaderModel { PlayerId = userId, RadiusKm = GeoChatRules.DefaultRadiusKm };
            db.Add(reader);
        }
        return reader;
    }

    private async Task StoreLocationAsync(int userId, Point position, CancellationToken cancellationToken)
    {
        // The location is written directly without loading the player, then the resolver forgets
        // the user.
        await db.Players.Where(p => p.Id == userId).ExecuteUpdateAsync(s => s.SetProperty(p => p.Location, position), cancellationToken);
        resolver.Forget(userId);
    }
}
