/*
 * Discards games for a player. The shared private step marks each game not yet discarded, gives
 * back to both hands what a confirmed game added, saves once, then rereads the games through the
 * repository. The single-game entry posts to the game's own chat unless silent. The batch entry
 * posts to the ids it is given.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using ALDENO.Actions.Abstractions;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.RatingSystems;
using ALDENO.Types;

namespace ALDENO.Actions;

public class DiscardAction(AldenoDbContext db, IGameRepository games, ITelegramBotClient bot,
    ILogger<DiscardAction> logger) : IDiscardAction
{
    public async Task<GameModel> DiscardGameAsync(GameModel game, PlayerModel discarder, bool silent, string languageCode,
        CancellationToken cancellationToken = default)
    {
        // Single() throws when the repository no longer finds the game; an already discarded game
        // comes back unchanged, since DiscardAsync skips it but still rereads it.
        var discarded = (await DiscardAsync([game.Id], discarder, cancellationToken)).Single();
        if (!silent && discarded.Chat is { } chat)
        {
            var ids = new TelegramIds(chat.TelegramChatId, discarded.TelegramMessageId, discarded.TelegramTopicId);
            await GameMessages.PostAsync(bot, logger, ids, GameMessages.Discarded(languageCode, [discarded], discarder),
                cancellationToken);
        }
        return discarded;
    }

    public async Task<IEnumerable<GameModel>> DiscardGamesAsync(IReadOnlyCollection<int> gameIds, PlayerModel discarder,
        TelegramIds telegramIds, string languageCode, CancellationToken cancellationToken = default)
    {
        var discarded = await DiscardAsync(gameIds, discarder, cancellationToken);
        await GameMessages.PostAsync(bot, logger, telegramIds, GameMessages.Discarded(languageCode, discarded, discarder),
            cancellationToken);
        return discarded;
    }

    private async Task<List<GameModel>> DiscardAsync(IReadOnlyCollection<int> gameIds, PlayerModel discarder,
        CancellationToken cancellationToken)
    {
        // Skipping games that are already discarded keeps a second discard from reverting ratings
        // twice.
        var tracked = await db.Set<GameModel>().Include(g => g.PlayerHand1).Include(g => g.PlayerHand2)
            .Where(g => gameIds.Contains(g.Id) && g.DiscardedById == null).ToListAsync(cancellationToken);
        foreach (var game in tracked)
        {
            game.DiscardedById = discarder.Id;
            // An unconfirmed game only gets marked, because ratings are applied only on
            // confirmation.
            if (game.ConfirmDate is null)
            {
                continue;
            }
            // A confirmed game gives back what it added to the hands: a qualifying game gave each unrated side its points,
            // multiplied when the other side was rated.
            var points = game.IsQualifying ? RatingCalculator.QualificationPointsPerGame
                * (game.IsQualifyingMultiplierApplied ? RatingCalculator.RatedOpponentMultiplier : 1) : 0;
            // A side whose rating was not applied reverts a delta of 0 and loses only the game
            // count and the points. Example: RatingDelta1 = 12 with RatingNotApplied1 false lowers
            // hand 1's rating by 12.
            Revert(game.PlayerHand1, game.RatingNotApplied1 ? 0 : game.RatingDelta1, points);
            Revert(game.PlayerHand2, game.RatingNotApplied2 ? 0 : game.RatingDelta2, points);
        }
        await db.SaveChangesAsync(cancellationToken);

        var result = new List<GameModel>();
        // The games are reread after the save, in the order of the ids given, so the results carry
        // the discard; ids the repository does not find are dropped.
        foreach (var id in gameIds)
        {
            if (await games.GetGameAsync(id, cancellationToken) is { } game)
            {
                result.Add(game);
            }
        }
        return result;
    }

    private static void Revert(HandModel hand, int delta, int qualificationPoints)
    {
        hand.Rating -= delta;
        // The game count never goes below zero.
        hand.Games = Math.Max(hand.Games - 1, 0);
        // Only a hand that is still unrated holds the points; a rated hand got none, or spent them on its promotion.
        if (!hand.IsRated)
        {
            // Qualification points are floored at zero too, so taking back more than the hand
            // holds leaves 0.
            hand.QualificationPoints = Math.Max(hand.QualificationPoints - qualificationPoints, 0);
        }
    }
}
