namespace ALDENO.DataProviders.Models;

/// <summary>A Telegram group chat known to the bot.</summary>
public class ChatModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ChatLink { get; set; } = string.Empty;
    public string LanguageCode { get; set; } = string.Empty;
    public long TelegramChatId { get; set; }
    public int? DefaultTopicId { get; set; }
}

/// <summary>Membership of a player in a chat.</summary>
public class PlayerChatModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public int ChatId { get; set; }
    public ChatModel Chat { get; set; } = null!;
}
