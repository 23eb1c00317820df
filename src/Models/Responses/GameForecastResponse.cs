using System.Text.Json.Serialization;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

/// <summary>Elo forecast before entering the result (sent: opponent + hand): the rating change for a win and a loss
/// at the current base, whether it affects the rating at all — the server computes it, the client just shows the result.</summary>
public class GameForecastResponse
{
    /// <summary>The opponent's player.</summary>
    public int OpponentId { get; set; }

    /// <summary>Own hand (the play tab).</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public HandType PlayerHand { get; set; }

    /// <summary>The opponent's hand.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))] public HandType OpponentHand { get; set; }

    /// <summary>Change of the rating on the victory.</summary>
    public int WinDelta { get; set; }

    /// <summary>Change of the rating on the defeat.</summary>
    public int LossDelta { get; set; }

    /// <summary>The change in score (for display only, not recorded).</summary>
    public int? ScoreDelta { get; set; }

    /// <summary>Whether the game counts towards qualification.</summary>
    public bool IsQualifying { get; set; }
}
