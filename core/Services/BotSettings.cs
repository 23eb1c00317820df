namespace ALDENO.Services;

/// <summary>
/// Bot settings bound from the "BotSettings" configuration section.
/// </summary>
public class BotSettings
{
    /// <summary>The lowest rating of each rank.</summary>
    public Dictionary<Rank, int> RankRatingMap { get; set; } = new();
}
