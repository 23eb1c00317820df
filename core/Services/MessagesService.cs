/*
 * Handles one-to-one private messages. It lists a user's conversations by their latest message and
 * reads a thread, marking the incoming messages as read. Sending stores the message, broadcasts it
 * live and can copy it to the recipient's Telegram.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Telegram.Bot;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Messages;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

public class MessagesService(AldenoDbContext db, IChatLiveBroadcaster live, ITelegramBotClient telegram, TimeProvider time,
    ILogger<MessagesService> logger) : IMessagesService
{
    /// <summary>The longest message, so that a copy still fits into one Telegram message.</summary>
    public const int MaxLength = 4000;

    /// <summary>
    /// This query is tracked, unlike the others, so GetMessagesAsync can set IsRead on the loaded
    /// messages and save them.
    /// </summary>
    private IQueryable<PrivateMessagesModel> Messages => db.Set<PrivateMessagesModel>().AsSplitQuery()
        .Include(m => m.Sender).ThenInclude(p => p.Hands)
        .Include(m => m.Sender).ThenInclude(p => p.Images);

    public async Task<IEnumerable<PrivateConversation>> GetConversationsAsync(int userId, CancellationToken cancellationToken = default)
    {
        // Messages are grouped by the other party, and the highest id in each group is that
        // conversation's latest message.
        var latestIds = await db.Set<PrivateMessagesModel>()
            .Where(m => m.SenderId == userId || m.RecipientId == userId)
            .GroupBy(m => m.SenderId == userId ? m.RecipientId : m.SenderId)
            .Select(g => g.Max(m => m.Id))
            .ToListAsync(cancellationToken);
        var latest = await Messages.AsNoTracking()
            .Include(m => m.Recipient).ThenInclude(p => p.Hands)
            .Include(m => m.Recipient).ThenInclude(p => p.Images)
            .Where(m => latestIds.Contains(m.Id))
            .OrderByDescending(m => m.Id)
            .ToListAsync(cancellationToken);
        // The other party is the recipient when the user sent the latest message, and the sender
        // otherwise.
        return latest.Select(m =>
        {
            m.IsLastMessage = true;
            return new PrivateConversation(m.SenderId == userId ? m.Recipient : m.Sender, m);
        }).ToList();
    }

    public async Task<IEnumerable<PrivateMessagesModel>> GetMessagesAsync(int userId, int fromId, CancellationToken cancellationToken = default)
    {
        var messages = await Messages
            .Where(m => (m.SenderId == userId && m.RecipientId == fromId) || (m.SenderId == fromId && m.RecipientId == userId))
            .OrderBy(m => m.Id)
            .ToListAsync(cancellationToken);
        // Only messages the user received and has not yet read.
        var unread = messages.Where(m => m.RecipientId == userId && !m.IsRead).ToList();
        if (unread.Count > 0)
        {
            unread.ForEach(m => m.IsRead = true);
            await db.SaveChangesAsync(cancellationToken);
            // The messages are in id order, so the last unread one is the newest message just
            // read, and its id goes into the read notice.
            await live.PrivateReadAsync(userId, fromId, unread[^1].Id, cancellationToken);
        }
        if (messages.Count > 0)
        {
            // Only the final message of the thread is flagged as the last one.
            messages[^1].IsLastMessage = true;
        }
        return messages;
    }

    public async Task SendMessageAsync(int senderId, int recipientId, string content, Point? location, CancellationToken cancellationToken = default)
    {
        // A missing recipient throws before the content is checked.
        var recipient = await db.Players.AsNoTracking().FirstOrDefaultAsync(p => p.Id == recipientId, cancellationToken)
            ?? throw new PlayerNotFoundException(recipientId);
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ArgumentException("The message is empty.");
        }
        // Whitespace-only content is rejected before trimming, and the length is measured after
        // it. For example, "  hi  " is stored as "hi".
        content = content.Trim();
        if (content.Length > MaxLength)
        {
            throw new ArgumentException($"The message is longer than {MaxLength} characters.");
        }

        var message = new PrivateMessagesModel
        {
            SenderId = senderId, RecipientId = recipientId, Content = content, SentAt = time.GetUtcNow().UtcDateTime, Location = location,
        };
        db.Add(message);
        await db.SaveChangesAsync(cancellationToken);
        // The message is reloaded with its sender, which the broadcast and the Telegram copy's
        // display name need.
        var stored = await Messages.AsNoTracking().FirstAsync(m => m.Id == message.Id, cancellationToken);
        stored.IsLastMessage = true;
        await live.PrivateMessageAsync(stored, cancellationToken);

        // A copy goes to the recipient's Telegram when they asked for it and the bot may write to them.
        if (recipient.ShouldCopyPmToTelegram && recipient.IsPMAllowed && recipient.TelegramUserId is long chatId)
        {
            try
            {
                await telegram.SendMessage(chatId, $"{stored.Sender.GetDisplayName()}: {content}", cancellationToken: cancellationToken);
            }
            catch (Exception e)
            {
                // A failed copy is only logged, because the message is already saved and
                // broadcast.
                logger.LogWarning(e, "Private message {MessageId} was not copied to the Telegram of player {PlayerId}", message.Id, recipientId);
            }
        }
    }
}
