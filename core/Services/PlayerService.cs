/*
 * Reads and changes player records. It loads a player with optional related data, finds a player
 * by Telegram login token, and merges one account into another. It also adds and removes FCM
 * tokens, builds rating history per hand or summed over all hands, lists other ratings and updates
 * location. The merge changes tracked entities (hands, games, chat memberships, login tokens,
 * Telegram fields), saves them all in one SaveChangesAsync, and then reloads the destination
 * through GetPlayerAsync.
 */
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Services;

public class PlayerService(AldenoDbContext db) : IPlayerService
{
    /// <summary>
    /// Every related collection is included by default and each flag turns one group off. The
    /// result is untracked, and the split query issues one SQL query per include.
    /// </summary>
    public Task<PlayerModel?> GetPlayerAsync(int playerId, bool includePrivateData = true, bool includePlayersChats = true,
        bool includeOtherRatings = true, CancellationToken cancellationToken = default)
    {
        IQueryable<PlayerModel> players = db.Players.AsNoTracking();
        if (includePrivateData)
        {
            players = players.Include(p => p.Hands).Include(p => p.Images);
        }
        if (includePlayersChats)
        {
            players = players.Include(p => p.PlayersChats).ThenInclude(c => c.Chat);
        }
        if (includeOtherRatings)
        {
            players = players.Include(p => p.OtherRatings);
        }
        return players.AsSplitQuery().FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);
    }

    public async Task<PlayerModel?> GetPlayerByTelegramTokenAsync(Guid token, CancellationToken cancellationToken)
    {
        var playerId = await db.TelegramLoginTokens.Where(t => t.Token == token).Select(t => t.PlayerId).FirstOrDefaultAsync(cancellationToken);
        // The player is loaded with no related data, since all three include flags are false.
        return playerId is { } id ? await GetPlayerAsync(id, false, false, false, cancellationToken) : null;
    }

    public async Task<PlayerModel> MergePlayersAsync(int destinationPlayerId, PlayerModel sourcePlayer, CancellationToken cancellationToken)
    {
        // Both players are loaded tracked, with hands and chats, so every change below is written
        // by the single SaveChangesAsync at the end. Only the Id of sourcePlayer is used.
        var destination = await db.Players.Include(p => p.Hands).Include(p => p.PlayersChats)
            .FirstOrDefaultAsync(p => p.Id == destinationPlayerId, cancellationToken) ?? throw new PlayerNotFoundException(destinationPlayerId);
        var source = await db.Players.Include(p => p.Hands).Include(p => p.PlayersChats)
            .FirstOrDefaultAsync(p => p.Id == sourcePlayer.Id, cancellationToken) ?? throw new PlayerNotFoundException(sourcePlayer.Id);
        // Merging a player into itself changes nothing and only reloads.
        if (source.Id != destination.Id)
        {
            // Refused before any change when the destination is linked to a different Telegram
            // user. A destination with no Telegram id, or with the same one, goes on.
            if (destination.TelegramUserId is { } telegramId && telegramId != source.TelegramUserId)
            {
                throw new NotImplementedException("This account is already linked to another Telegram user.");
            }

            // A hand moves with its games; of two hands of one type, the one without games gives way.
            foreach (var hand in source.Hands.ToList())
            {
                var existing = destination.Hands.FirstOrDefault(h => h.HandType == hand.HandType);
                // The source hand has no games: its games (see MoveGamesAsync) go to the
                // destination's hand and the source hand is removed.
                if (existing != null && hand.Games == 0)
                {
                    await MoveGamesAsync(hand, existing);
                    db.Remove(hand);
                    continue;
                }
                // Both hands of this type have games, so the merge stops before SaveChangesAsync
                // has written anything.
                if (existing != null && existing.Games > 0)
                {
                    throw new NotImplementedException("Both accounts have games on the same hand; they cannot be merged automatically.");
                }
                // Only the source hand has games: the destination's empty hand hands its games to
                // the source hand and is removed, and the source hand moves over below.
                if (existing != null)
                {
                    await MoveGamesAsync(existing, hand);
                    db.Remove(existing);
                }
                // Also covers a hand type the destination lacks, which simply changes owner.
                hand.PlayerId = destination.Id;
            }
            foreach (var chat in source.PlayersChats.ToList())
            {
                // A membership in a chat the destination already belongs to is dropped; any other
                // membership moves over.
                if (destination.PlayersChats.Any(c => c.ChatId == chat.ChatId))
                {
                    db.Remove(chat);
                }
                else
                {
                    chat.PlayerId = destination.Id;
                }
            }
            // The tokens are loaded tracked, so the new owner is written by the final save.
            await db.TelegramLoginTokens.Where(t => t.PlayerId == source.Id).ForEachAsync(t => t.PlayerId = destination.Id, cancellationToken);

            // The source's Telegram fields and PM permission replace the destination's, null
            // values included.
            destination.TelegramUserId = source.TelegramUserId;
            destination.TelegramUsername = source.TelegramUsername;
            destination.TelegramName = source.TelegramName;
            destination.IsPMAllowed = source.IsPMAllowed;
            destination.LastTokenDate = source.LastTokenDate;
            // The source is removed in the same save that moves its hands and chats away.
            db.Players.Remove(source);
            await db.SaveChangesAsync(cancellationToken);
        }
        // The reload uses all includes and is untracked; the destination is known to exist.
        return (await GetPlayerAsync(destination.Id, cancellationToken: cancellationToken))!;

        // Games counts confirmed games only: the unconfirmed and discarded games of a dropped hand go with the kept hand.
        Task MoveGamesAsync(HandModel dropped, HandModel kept) =>
            db.Set<GameModel>().Where(g => g.PlayerHand1Id == dropped.Id || g.PlayerHand2Id == dropped.Id).ForEachAsync(g =>
            {
                // Each side pointing at the dropped hand is switched. Example: dropped 7, kept 9,
                // a game with hands 7 and 12 becomes 9 and 12. A game between the two hands ends
                // with both sides on 9.
                g.PlayerHand1Id = g.PlayerHand1Id == dropped.Id ? kept.Id : g.PlayerHand1Id;
                g.PlayerHand2Id = g.PlayerHand2Id == dropped.Id ? kept.Id : g.PlayerHand2Id;
            }, cancellationToken);
    }

    /// <summary>
    /// Returns false only for an unknown player. A token already stored for that player is not
    /// added again, and the result is still true.
    /// </summary>
    public async Task<bool> AddFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken)
    {
        if (!await db.Players.AnyAsync(p => p.Id == playerId, cancellationToken))
        {
            return false;
        }
        if (!await db.Set<FcmTokenModel>().AnyAsync(t => t.PlayerId == playerId && t.Token == token, cancellationToken))
        {
            db.Add(new FcmTokenModel { PlayerId = playerId, Token = token });
            await db.SaveChangesAsync(cancellationToken);
        }
        return true;
    }

    /// <summary>
    /// Deleting a token that is not there is not an error.
    /// </summary>
    public Task RemoveFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken) =>
        db.Set<FcmTokenModel>().Where(t => t.PlayerId == playerId && t.Token == token).ExecuteDeleteAsync(cancellationToken);

    public async Task<IList<RatingPoint>> GetRatingHistoryAsync(int playerId, HandType handType, CancellationToken cancellationToken)
    {
        // An unknown player gives an empty history.
        var player = await db.Players.AsNoTracking().Include(p => p.Hands).FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);
        if (player is null)
        {
            return [];
        }

        // Each hand starts at the default rating when the player is created, moves with each confirmed game (the rating
        // after the game) and ends at its current rating now.
        var hands = player.Hands.Where(h => handType == HandType.Unknown || h.HandType == handType).ToList();
        // HandType.Unknown selects every hand of the player.
        var handIds = hands.Select(h => h.Id).ToList();
        // Only confirmed games that were not discarded count, in order of confirmation.
        var games = await db.Set<GameModel>().AsNoTracking()
            .Where(g => g.ConfirmDate != null && g.DiscardedById == null &&
                        (handIds.Contains(g.PlayerHand1Id) || handIds.Contains(g.PlayerHand2Id)))
            .OrderBy(g => g.ConfirmDate)
            .ToListAsync(cancellationToken);
        // The final point of each series is dated now and carries the hand's current rating.
        var now = DateTime.UtcNow;
        // Each game gives the rating after the game on the hand's own side. Example: the hand is
        // player 2 with a start of 1500 and a delta of −12, which gives 1488.
        var series = hands
            .Select(h => games.Where(g => g.PlayerHand1Id == h.Id || g.PlayerHand2Id == h.Id)
                .Select(g => new RatingPoint
                {
                    Date = g.ConfirmDate!.Value,
                    Rating = g.PlayerHand1Id == h.Id ? g.StartRatingPlayer1 + g.RatingDelta1 : g.StartRatingPlayer2 + g.RatingDelta2,
                })
                .Prepend(new RatingPoint { Date = player.CreatedAt, Rating = HandModel.DefaultRating })
                .Append(new RatingPoint { Date = now, Rating = h.Rating })
                .ToList())
            .ToList();
        // For one type this is the first matching hand's series, or empty when the player has no
        // hand of that type. A hand without games still gives two points.
        if (handType != HandType.Unknown)
        {
            return series.FirstOrDefault() ?? [];
        }

        // The summed history: at each date, the sum of every hand's latest rating.
        return series.SelectMany(s => s.Select(p => p.Date)).Distinct().Order()
            .Select(date => new RatingPoint
            {
                Date = date,
                Rating = series.Sum(s => s.LastOrDefault(p => p.Date <= date)?.Rating ?? HandModel.DefaultRating),
            })
            .ToList();
    }

    /// <summary>
    /// Ordered by SortOrder and untracked.
    /// </summary>
    public async Task<IEnumerable<PlayerOtherRatingModel>> GetOtherRatingsAsync(int playerId, CancellationToken cancellationToken) =>
        await db.Set<PlayerOtherRatingModel>().AsNoTracking().Where(r => r.PlayerId == playerId).OrderBy(r => r.SortOrder)
            .ToListAsync(cancellationToken);

    /// <summary>
    /// Updates in the database directly; an unknown id updates no row and raises no error.
    /// </summary>
    public Task UpdatePlayerLocationAsync(int playerId, Point location, CancellationToken cancellationToken = default) =>
        db.Players.Where(p => p.Id == playerId).ExecuteUpdateAsync(s => s.SetProperty(p => p.Location, location), cancellationToken);
}
