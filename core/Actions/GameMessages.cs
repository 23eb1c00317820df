/*
 * Builds the texts posted about games: one line per game, new-game lists, confirmations showing
 * each hand's rating change, and discard notices. A code starting with "ru" selects Russian; any
 * other code, or null, selects English. PostAsync sends a text, editing a known message instead of
 * posting a new one.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>The game texts of the chats (English, or Russian for "ru" chats) and their sending.</summary>
internal static class GameMessages
{
    /// <summary>
    /// "ru-RU" or "RU" gives Russian; null gives false.
    /// </summary>
    private static bool Ru(string? language) => language?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Invariant culture with at most one decimal: 11m prints "11", 10.5m prints "10.5" and 10.56m
    /// prints "10.6".
    /// </summary>
    private static string Score(decimal score) => score.ToString("0.#", CultureInfo.InvariantCulture);

    public static string Line(GameModel game) =>
        $"#{game.Id} {game.PlayerHand1.Name} {Score(game.Score1)}:{Score(game.Score2)} {game.PlayerHand2.Name}";

    public static string New(string? language, IEnumerable<GameModel> games) =>
        (Ru(language) ? "Новые игры, ждут подтверждения:\n" : "New games waiting for confirmation:\n")
        + string.Join("\n", games.Select(Line));

    public static string Confirmed(string? language, GameModel game)
    {
        // Example: start 1500 and delta -12 print "1500 → 1488 (-12)"; a positive delta gets a
        // "+", and zero prints "(0)".
        string Change(HandModel hand, int start, int delta) => $"{hand.Name}: {start} → {start + delta} ({delta:+0;-0;0})";
        return (Ru(language) ? "Игра подтверждена: " : "Game confirmed: ") + Line(game) + "\n"
            + Change(game.PlayerHand1, game.StartRatingPlayer1, game.RatingDelta1) + "\n"
            + Change(game.PlayerHand2, game.StartRatingPlayer2, game.RatingDelta2);
    }

    public static string Discarded(string? language, IEnumerable<GameModel> games, PlayerModel? discarder) =>
        (Ru(language) ? "Игры отменены" : "Games discarded") + $" ({discarder?.CustomName ?? discarder?.Name}):\n"
        + string.Join("\n", games.Select(Line));

    /// <summary>Edits the message when its id is known, else posts a new one; returns the message id.</summary>
    public static async Task<int?> PostAsync(ITelegramBotClient bot, ILogger logger, TelegramIds ids, string text,
        CancellationToken cancellationToken)
    {
        try
        {
            // An edit keeps the existing message id, while a new message goes into the topic when
            // one is given.
            if (ids.MessageId is int messageId)
            {
                await bot.EditMessageText(ids.ChatId, messageId, text, cancellationToken: cancellationToken);
                return messageId;
            }
            var message = await bot.SendMessage(ids.ChatId, text, messageThreadId: ids.TopicId, cancellationToken: cancellationToken);
            return message.Id;
        }
        catch (RequestException e)
        {
            // A Telegram refusal is logged and returns null instead of throwing, so in the callers
            // shown the game change they have already saved stands.
            logger.LogWarning(e, "Telegram chat {chat} did not take the game message", ids.ChatId);
            return null;
        }
    }
}
