using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Commands.Models;

/// <summary>A "/new" game command: the two hands, the score and the sides already confirmed, for a chat or none.</summary>
public class NewCommandData
{
    public Guid TempGameId { get; set; }
    public string Command { get; set; } = "/new";
    /// <summary>The Telegram chat id, or null when the game goes through no chat.</summary>
    public long? ChatId { get; set; }
    public int? TopicId { get; set; }
    public PlayerHand Hand1 { get; set; } = null!;
    public PlayerHand Hand2 { get; set; } = null!;
    public decimal Score1 { get; set; }
    public decimal Score2 { get; set; }
    public bool IsConfirmed1 { get; set; }
    public bool IsConfirmed2 { get; set; }
}

/// <summary>A hand taking part in a command, with its owner's name and Telegram id.</summary>
public class PlayerHand(HandModel hand)
{
    public int HandId { get; } = hand.Id;
    public int PlayerId { get; } = hand.PlayerId;
    public HandType HandType { get; } = hand.HandType;
    public string? Name { get; } = hand.Name;
    public long? TelegramUserId { get; } = hand.Player?.TelegramUserId;
}
