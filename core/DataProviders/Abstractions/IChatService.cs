using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders.Abstractions;

public interface IChatService
{
    /// <summary>A chat by its Telegram id, else by its own id; null when neither is given or found.</summary>
    Task<ChatModel?> GetChatInfoAsync(long? telegramChatId, int? chatId = null, CancellationToken cancellationToken = default);

    /// <summary>The player is a member of the chat (as the bot has seen).</summary>
    Task<bool> IsActiveInChatAsync(int playerId, int chatId, CancellationToken cancellationToken = default);
}
