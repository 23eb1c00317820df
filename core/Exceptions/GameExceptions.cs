namespace ALDENO.Exceptions;

public class GameDiscardedException(int gameId) : Exception($"Game {gameId} was discarded.");

public class GameAlreadyConfirmedException(int gameId) : Exception($"Game {gameId} is already confirmed.");

public class GameExpiredException(int gameId) : Exception($"The confirmation of game {gameId} has expired.");

/// <summary>A game can't be confirmed through Telegram, e.g. a player has no Telegram id.</summary>
public class GameConfirmationException(string message) : Exception(message);
