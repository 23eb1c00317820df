namespace ALDENO.Types.ApiResponses;

/// <summary>A Telegram chat of the chat list: its players, its confirmed games and the caller's games in it.</summary>
public class TopChats
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ChatLink { get; set; } = string.Empty;
    public int Players { get; set; }
    public int Games { get; set; }
    public int PlayerGames { get; set; }
    /// <summary>Metres from the caller to the chat's nearest player; null when either place is unknown.</summary>
    public int? Distance { get; set; }
}
