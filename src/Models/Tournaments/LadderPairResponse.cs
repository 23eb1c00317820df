/*
 * Groups ladder game records into one entry per participant pair, ordered by the smallest record
 * id in each pair. Each entry carries the pair's set score, the count of records still in Recorded
 * status, a registration flag, and summed rating changes.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class LadderPairResponse
{
    public int Participant1 { get; set; }
    public int Participant2 { get; set; }
    public int Sets1 { get; set; }
    public int Sets2 { get; set; }
    public int PendingCount { get; set; }

    public bool Registered { get; set; }

    public int? RatingDelta1 { get; set; }
    public int? RatingDelta2 { get; set; }

    public static List<LadderPairResponse> ListFrom(IEnumerable<TournamentLadderGameModel> records, bool finished)
        => LadderPairing.ByPair(records)
            .OrderBy(pair => pair.Min(r => r.Id))
            .Select(pair => From(pair.Key, pair.ToList(), finished))
            .ToList();

    /// <summary>
    /// key.Item1 becomes Participant1, and LadderPairing.Score takes the set score from that
    /// participant's side.
    /// </summary>
    private static LadderPairResponse From((int, int) key, List<TournamentLadderGameModel> records, bool finished)
    {
        (int sets1, int sets2) = LadderPairing.Score(key.Item1, records);
        var deltas = new List<(int, int)>();
        // Records that share a GameId are counted once, and records without a GameId add nothing.
        // Each delta pair is flipped when Participant2 entered the record, so Item1 always belongs
        // to Participant1; for example, a record by Participant2 with deltas (+12, -12) adds (-12,
        // +12).
        foreach (var record in records.Where(r => r.GameId.HasValue).DistinctBy(r => r.GameId))
        {
            if (LadderPairing.RatedDeltas(record) is { } d)
                deltas.Add(record.RecordedByParticipantId == key.Item1 ? (d.Item1, d.Item2) : (d.Item2, d.Item1));
        }

        // Registered is true only for a finished ladder with no record awaiting registration. The
        // delta sums stay null rather than zero when no record produced deltas.
        return new LadderPairResponse
        {
            Participant1 = key.Item1,
            Participant2 = key.Item2,
            Sets1 = sets1,
            Sets2 = sets2,
            PendingCount = records.Count(r => r.Status == LadderGameStatus.Recorded),
            Registered = finished && !records.Any(LadderPairing.AwaitsRegistration),
            RatingDelta1 = deltas.Count > 0 ? deltas.Sum(d => d.Item1) : null,
            RatingDelta2 = deltas.Count > 0 ? deltas.Sum(d => d.Item2) : null,
        };
    }
}
