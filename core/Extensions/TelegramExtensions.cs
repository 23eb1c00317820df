using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class TelegramExtensions
{
    /// <summary>Whether the hand's owner (which must be loaded) has a Telegram account.</summary>
    public static bool IsTelegramUser(this HandModel hand) => hand.Player?.TelegramUserId is not null;

    /// <summary>The chat's Telegram chat and default topic; null for no chat or one the bot has not set up.</summary>
    public static TelegramIds? GetTelegramIds(this ChatModel? chat) =>
        chat is null || chat.TelegramChatId == 0 ? null : new TelegramIds(chat.TelegramChatId, null, chat.DefaultTopicId);
}
