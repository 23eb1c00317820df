/*
 * Reads chats and chat membership from the database context without tracking. A chat is looked up
 * by its Telegram id when one is given, and by its own id only otherwise.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders;

public class ChatService(AldenoDbContext db) : IChatService
{
    public async Task<ChatModel?> GetChatInfoAsync(long? telegramChatId, int? chatId = null, CancellationToken cancellationToken = default)
    {
        var chats = db.Set<ChatModel>().AsNoTracking();
        if (telegramChatId is long telegramId)
        {
            // When a Telegram id is given but matches nothing, the result is null; chatId is not
            // tried as a fallback.
            return await chats.FirstOrDefaultAsync(c => c.TelegramChatId == telegramId, cancellationToken);
        }
        return chatId is int id ? await chats.FirstOrDefaultAsync(c => c.Id == id, cancellationToken) : null;
    }

    /// <summary>
    /// Membership means a PlayerChatModel row exists for the pair.
    /// </summary>
    public Task<bool> IsActiveInChatAsync(int playerId, int chatId, CancellationToken cancellationToken = default) =>
        db.Set<PlayerChatModel>().AnyAsync(c => c.PlayerId == playerId && c.ChatId == chatId, cancellationToken);
}
