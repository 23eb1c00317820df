/*
 * Confirms one side of a game against a copy freshly loaded and tracked by this context, not the
 * caller's instance. The checks run in a fixed order: a missing game gives null, then come
 * discarded, non-player, already confirmed and expired. The second confirmation sets the confirm
 * date and applies ratings before the single save. The game is then reread through the repository
 * and, for a chat game, the chat message is updated.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using ALDENO.Actions.Abstractions;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.RatingSystems;
using ALDENO.Types;

namespace ALDENO.Actions;

public class ConfirmAction(AldenoDbContext db, IGameRepository games, IRatingCalculator ratingCalculator,
    ITelegramBotClient bot, TimeProvider time, ILogger<ConfirmAction> logger) : IConfirmAction
{
    public async Task<GameModel?> ConfirmGameAsync(GameModel game, PlayerModel confirmer, string languageCode,
        CancellationToken cancellationToken = default)
    {
        // Both hands are loaded because the side lookup reads their player ids.
        var tracked = await db.Set<GameModel>().Include(g => g.PlayerHand1).Include(g => g.PlayerHand2)
            .FirstOrDefaultAsync(g => g.Id == game.Id, cancellationToken);
        if (tracked is null)
        {
            return null;
        }
        if (tracked.DiscardedById is not null)
        {
            throw new GameDiscardedException(tracked.Id);
        }
        // The side is 1 or 2, by which hand's player matches; a player found on both hands counts
        // as side 1.
        var side = confirmer.Id == tracked.PlayerHand1.PlayerId ? 1 : confirmer.Id == tracked.PlayerHand2.PlayerId ? 2
            : throw new GameConfirmationException($"Player {confirmer.Id} does not play in game {tracked.Id}.");
        // A set confirm date means both sides are done, so either side gets the exception.
        if (tracked.ConfirmDate is not null || (side == 1 ? tracked.IsConfirmed1 : tracked.IsConfirmed2))
        {
            throw new GameAlreadyConfirmedException(tracked.Id);
        }
        // One timestamp serves both the expiry check and the confirm date.
        var now = time.GetUtcNow().UtcDateTime;
        if (tracked.IsExpired(now))
        {
            throw new GameExpiredException(tracked.Id);
        }

        if (side == 1)
        {
            tracked.IsConfirmed1 = true;
        }
        else
        {
            tracked.IsConfirmed2 = true;
        }
        // Ratings are applied only on the confirmation that completes both sides, and before the
        // save so that both land together.
        if (tracked.IsConfirmed1 && tracked.IsConfirmed2)
        {
            tracked.ConfirmDate = now;
            ratingCalculator.ApplyRatings(tracked);
        }
        await db.SaveChangesAsync(cancellationToken);

        var confirmed = await games.GetGameAsync(tracked.Id, cancellationToken);
        // A one-sided confirmation posts nothing; a full one edits the stored message id, or posts
        // anew without one.
        if (confirmed?.Chat is { } chat && confirmed.ConfirmDate is not null)
        {
            var ids = new TelegramIds(chat.TelegramChatId, confirmed.TelegramMessageId, confirmed.TelegramTopicId);
            await GameMessages.PostAsync(bot, logger, ids, GameMessages.Confirmed(languageCode, confirmed), cancellationToken);
        }
        return confirmed;
    }
}
