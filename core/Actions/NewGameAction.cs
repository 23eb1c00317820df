/*
 * Registers games from "/new" commands. The single path looks up the chat, refuses a chat game
 * whose players lack Telegram ids, saves and rereads the game, posts a new-games message and saves
 * its id. The batch path gives each command a status entity and saves only the games whose players
 * both have Telegram ids. It posts all of them in one new message, stores that id on each game and
 * links each entity to its reread game.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;

namespace ALDENO.Actions;

public class NewGameAction(AldenoDbContext db, IGameRepository games, ITelegramBotClient bot, TimeProvider time,
    ILogger<NewGameAction> logger) : INewGameAction
{
    public async Task<GameModel?> RegisterNewGameAsync(NewCommandData command, CancellationToken cancellationToken = default)
    {
        // A chat id matching no stored chat gives null, and the game is then registered without a
        // chat and with no post.
        var chat = command.ChatId is long chatId
            ? await db.Set<ChatModel>().FirstOrDefaultAsync(c => c.TelegramChatId == chatId, cancellationToken)
            : null;
        // Telegram ids are required only for a game that goes through a chat.
        if (chat is not null && !HaveTelegramIds(command))
        {
            throw new GameConfirmationException("A player of the game has no Telegram id.");
        }

        var game = Create(command, chat);
        db.Add(game);
        // The first save assigns game.Id, which the reread and the message text both need.
        await db.SaveChangesAsync(cancellationToken);
        var saved = await games.GetGameAsync(game.Id, cancellationToken);
        if (saved is not null && chat is not null)
        {
            var ids = new TelegramIds(chat.TelegramChatId, null, command.TopicId);
            // The id goes on the tracked game, so the second save stores it, and on the returned
            // copy; a failed post stores null.
            game.TelegramMessageId = saved.TelegramMessageId =
                await GameMessages.PostAsync(bot, logger, ids, GameMessages.New(chat.LanguageCode, [saved]), cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
        }
        return saved;
    }

    public async Task<IEnumerable<GameBatchEntity>> RegisterNewGamesAsync(TelegramIds telegramIds, List<NewCommandData> commands,
        CancellationToken cancellationToken = default)
    {
        var chat = await db.Set<ChatModel>().FirstOrDefaultAsync(c => c.TelegramChatId == telegramIds.ChatId, cancellationToken);
        // Here a missing Telegram id does not throw: the command gets no game and a
        // PlayerTelegramIdIsNotFound status. When the chat is unknown, games get no chat, but the
        // message still goes to the given ids.
        var entities = commands.Select(c => (Command: c, Entity: new GameBatchEntity { TempGameId = c.TempGameId },
            Game: HaveTelegramIds(c) ? Create(c, chat) : null)).ToList();
        foreach (var (_, entity, game) in entities)
        {
            entity.Status = game is null ? GameRegistrationStatus.PlayerTelegramIdIsNotFound : GameRegistrationStatus.Complete;
            if (game is not null)
            {
                db.Add(game);
            }
        }
        await db.SaveChangesAsync(cancellationToken);

        var created = entities.Where(e => e.Game is not null).Select(e => e.Game!).ToList();
        var ids = created.Select(g => g.Id).ToList();
        var saved = new List<GameModel>();
        foreach (var id in ids)
        {
            // The ! relies on every game just saved being found again.
            saved.Add((await games.GetGameAsync(id, cancellationToken))!);
        }
        if (saved.Count > 0)
        {
            // Clearing MessageId makes the batch always send a new message rather than edit one.
            var messageId = await GameMessages.PostAsync(bot, logger, telegramIds with { MessageId = null },
                GameMessages.New(chat?.LanguageCode, saved), cancellationToken);
            created.ForEach(g => g.TelegramMessageId = messageId);
            saved.ForEach(g => g.TelegramMessageId = messageId);
            await db.SaveChangesAsync(cancellationToken);
        }
        foreach (var (_, entity, game) in entities)
        {
            // Each entity gets the reread copy carrying the message id, matched by game id.
            entity.Game = game is null ? null : saved.First(g => g.Id == game.Id);
        }
        return entities.Select(e => e.Entity).ToList();
    }

    private static bool HaveTelegramIds(NewCommandData command) =>
        command.Hand1.TelegramUserId is not null && command.Hand2.TelegramUserId is not null;

    /// <summary>
    /// The topic is kept only for a chat game, the submit date is the current UTC time, and the
    /// confirmation flags are taken from the command as given.
    /// </summary>
    private GameModel Create(NewCommandData command, ChatModel? chat) => new()
    {
        PlayerHand1Id = command.Hand1.HandId,
        PlayerHand2Id = command.Hand2.HandId,
        Score1 = command.Score1,
        Score2 = command.Score2,
        IsConfirmed1 = command.IsConfirmed1,
        IsConfirmed2 = command.IsConfirmed2,
        SubmitDate = time.GetUtcNow().UtcDateTime,
        ChatId = chat?.Id,
        TelegramTopicId = chat is null ? null : command.TopicId,
    };
}
