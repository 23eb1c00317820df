using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types.Enums;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.Extensions;

public static class TelegramBotClientExtensions
{
    /// <summary>
    /// Sends an HTML message to a player's private chat. A message the Bot API refuses (the player blocked the bot, the chat
    /// is gone) is logged and dropped.
    /// </summary>
    public static async Task SafeRespondPersonalMessage(this ITelegramBotClient botClient, ILogger logger, IDbService database, long chatId,
        string text, CancellationToken cancellationToken = default)
    {
        try
        {
            await botClient.SendMessage(chatId, text, ParseMode.Html, cancellationToken: cancellationToken);
        }
        catch (ApiRequestException e)
        {
            logger.LogWarning(e, "Personal message to {ChatId} was refused: {Error}", chatId, e.Message);
        }
    }
}
