/*
 * Head-to-head summary between the viewer and one opponent. Create combines the player's hands, a
 * game count per hand id and a score into per-hand counts, a total, and win and draw tallies.
 */
using System.Text.Json.Serialization;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

public class JointGamesResponse
{
    public int OpponentId { get; set; }
    public int Total { get; set; }
    public int ViewerWins { get; set; }
    public int OpponentWins { get; set; }
    public int Draws { get; set; }

    public IEnumerable<JointGamesByHand> ByHand { get; set; } = [];

    public static JointGamesResponse Create(
        PlayerModel player,
        int opponentId,
        IReadOnlyDictionary<int, int> countsByHandId,
        HeadToHeadScore score)
    {
        // Yields one entry per hand of the player, even with no joint games. Ids missing from the
        // dictionary count 0, and ids that aren't the player's hands are ignored. For example,
        // hands 1 and 2 with counts {1: 3, 9: 2} give 3, 0 and a Total of 3.
        var byHand = player.Hands
            .Select(h => new JointGamesByHand
            {
                HandType = h.HandType,
                Count = countsByHandId.TryGetValue(h.Id, out var count) ? count : 0
            })
            .ToList();

        // The score is read with the viewer as player 2 and the opponent as player 1.
        return new JointGamesResponse
        {
            OpponentId = opponentId,
            Total = byHand.Sum(h => h.Count),
            ViewerWins = score.Player2Wins,
            OpponentWins = score.Player1Wins,
            Draws = score.Draws,
            ByHand = byHand
        };
    }
}

public class JointGamesByHand
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HandType HandType { get; set; }
    public int Count { get; set; }
}
