namespace ALDENO.DataProviders.Models;

/// <summary>A request to remove the account of an e-mail address.</summary>
public class AccountRemovalRequestModel
{
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>A sign-in token that the Telegram bot hands out; PlayerId is set once the bot has linked it.</summary>
public class TelegramLoginTokenModel
{
    public int Id { get; set; }
    public Guid Token { get; set; }
    public int? PlayerId { get; set; }
    public DateTime CreatedAt { get; set; }
}
