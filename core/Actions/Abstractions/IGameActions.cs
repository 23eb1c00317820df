using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Actions.Abstractions;

/// <summary>Registers new games and announces them in their Telegram chat.</summary>
public interface INewGameAction
{
    /// <summary>
    /// Registers one game and, when it goes through a chat, posts it there. Throws GameConfirmationException when the
    /// game goes through a chat and a player has no Telegram id. Returns the game with its hands loaded.
    /// </summary>
    Task<GameModel?> RegisterNewGameAsync(NewCommandData command, CancellationToken cancellationToken = default);

    /// <summary>Registers the games of one chat and posts them there in one message; one entity per command.</summary>
    Task<IEnumerable<GameBatchEntity>> RegisterNewGamesAsync(TelegramIds telegramIds, List<NewCommandData> commands,
        CancellationToken cancellationToken = default);
}

/// <summary>Confirms a side of a game; the second confirmation applies the ratings and updates the chat message.</summary>
public interface IConfirmAction
{
    /// <summary>
    /// Null when the game no longer exists. Throws GameDiscardedException, GameAlreadyConfirmedException,
    /// GameExpiredException, and GameConfirmationException when the confirmer does not play in the game.
    /// </summary>
    Task<GameModel?> ConfirmGameAsync(GameModel game, PlayerModel confirmer, string languageCode,
        CancellationToken cancellationToken = default);
}

/// <summary>Discards games, taking back the ratings a confirmed game applied, and tells the chat.</summary>
public interface IDiscardAction
{
    /// <summary>Discards one game; <paramref name="silent"/> posts nothing to the game's chat.</summary>
    Task<GameModel> DiscardGameAsync(GameModel game, PlayerModel discarder, bool silent, string languageCode,
        CancellationToken cancellationToken = default);

    /// <summary>Discards the games and edits (or, without a message id, posts) the chat message.</summary>
    Task<IEnumerable<GameModel>> DiscardGamesAsync(IReadOnlyCollection<int> gameIds, PlayerModel discarder,
        TelegramIds telegramIds, string languageCode, CancellationToken cancellationToken = default);
}
