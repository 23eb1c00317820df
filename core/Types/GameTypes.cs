using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>What became of one game of a registration batch.</summary>
public enum GameRegistrationStatus
{
    NotSent = 0,
    Complete,
    PlayersNotFound,
    SelfGameIsNotAllowed,
    WrongScore,
    GameLimitExceeded,
    ChatIsNotInitialized,
    GameRegistrationFailed,
    PlayerTelegramIdIsNotFound,
}

/// <summary>One game of a registration batch, under the temporary id the client gave it.</summary>
public class GameBatchEntity
{
    public Guid TempGameId { get; set; }
    public GameModel? Game { get; set; }
    public GameRegistrationStatus Status { get; set; }
}

/// <summary>Where a game's Telegram message lives: the chat, the message (if sent) and the forum topic.</summary>
public readonly record struct TelegramIds(long ChatId, int? MessageId, int? TopicId);

/// <summary>Wins of each side and draws between two players.</summary>
public class HeadToHeadScore
{
    public int Player1Wins { get; set; }
    public int Player2Wins { get; set; }
    public int Draws { get; set; }
}
