using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>One player's line in the standings of a stage (and group).</summary>
public class TournamentStandingEntry
{
    public TournamentStage Stage { get; set; }
    /// <summary>Null for a stage without groups.</summary>
    public int? GroupNumber { get; set; }
    public int Place { get; set; }
    public int ParticipantId { get; set; }
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public string? AvatarPath { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int SetsWon { get; set; }
    public int SetsLost { get; set; }
    public decimal PointsWon { get; set; }
    public decimal PointsLost { get; set; }
    public int WalkoverWins { get; set; }
    /// <summary>2 for a win, 1 for a played loss, 0 for a walkover loss.</summary>
    public int RankingPoints { get; set; }
    /// <summary>Playoff: the place the player is sure of, once out or through the final.</summary>
    internal int? FixedPlace { get; set; }
    internal int Seed { get; set; }
}

/// <summary>
/// Standings of a tournament: per stage and group, by ranking points, then wins, set difference, point difference and
/// seed; a playoff ranks by the round a player went out in (the final and third-place match decide places 1 to 4).
/// </summary>
public class TournamentStandingsCalculator
{
    public IEnumerable<TournamentStandingEntry> Calculate(TournamentModel tournament)
    {
        var result = new List<TournamentStandingEntry>();
        foreach (var stageGroup in tournament.Matches.GroupBy(m => (Stage: SchemaCalculator.StageOf(m.Bracket),
                     Group: GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.GroupOf(m.Round!.Value) : (int?)null))
                     .OrderBy(g => g.Key.Stage).ThenBy(g => g.Key.Group))
        {
            var rows = Table(stageGroup.ToList(), tournament.Participants);
            int place = 1;
            foreach (var row in rows)
            {
                row.Stage = stageGroup.Key.Stage;
                row.GroupNumber = stageGroup.Key.Group;
                row.Place = row.FixedPlace ?? place;
                place++;
                result.Add(row);
            }
        }
        return result;
    }

    /// <summary>The ordered lines of the players of these matches (one stage and group).</summary>
    public static List<TournamentStandingEntry> Table(IReadOnlyCollection<TournamentMatchModel> matches, IEnumerable<TournamentParticipantModel> participants)
    {
        var byId = participants.ToDictionary(p => p.Id);
        var rows = new Dictionary<int, TournamentStandingEntry>();
        TournamentStandingEntry Row(int id)
        {
            if (!rows.TryGetValue(id, out var row))
            {
                var p = byId.GetValueOrDefault(id);
                var avatar = p?.Player?.Images.FirstOrDefault(i => i.Type == ImageType.Avatar);
                rows[id] = row = new TournamentStandingEntry
                {
                    ParticipantId = id, PlayerId = p?.PlayerId ?? 0, Seed = p?.SeedNumber ?? int.MaxValue,
                    PlayerName = p?.Player?.CustomName ?? p?.Player?.Name ?? string.Empty,
                    AvatarPath = avatar is null ? null : "Images/avatar/" + avatar.Name,
                };
            }
            return row;
        }

        bool playoff = matches.Any(m => m.Bracket is BracketKind.Playoff or BracketKind.ThirdPlace);
        int rounds = playoff ? matches.Where(m => m.Bracket == BracketKind.Playoff).Max(m => m.Round ?? 1) : 0;
        var reached = new Dictionary<int, int>();
        foreach (var m in matches)
        {
            foreach (var id in new[] { m.Participant1Id, m.Participant2Id }.OfType<int>())
            {
                Row(id);
                reached[id] = Math.Max(reached.GetValueOrDefault(id), m.Round ?? 0);
            }
            if (m.Status != TournamentMatchStatus.Completed || Winner(m) is not int winner) continue;
            var w = Row(winner);
            w.Wins++;
            w.RankingPoints += 2;
            if (m.IsWalkover) w.WalkoverWins++;
            if (Loser(m) is int loserId)
            {
                var l = Row(loserId);
                l.Losses++;
                if (!m.IsWalkover) l.RankingPoints += 1;
                bool firstIs1 = m.Participant1Id == winner;
                decimal ws = (firstIs1 ? m.Score1 : m.Score2) ?? 0, ls = (firstIs1 ? m.Score2 : m.Score1) ?? 0;
                w.SetsWon += (int)ws; w.SetsLost += (int)ls; w.PointsWon += ws; w.PointsLost += ls;
                l.SetsWon += (int)ls; l.SetsLost += (int)ws; l.PointsWon += ls; l.PointsLost += ws;
                if (playoff)
                {
                    // A semifinal loser's place comes from the third-place match when there is one.
                    l.FixedPlace = m.PlaceAwarded switch
                    {
                        1 => 2,
                        3 => 4,
                        _ => m.Round == rounds - 1 && matches.Any(x => x.Bracket == BracketKind.ThirdPlace) ? l.FixedPlace : (1 << (rounds - (m.Round ?? 1))) + 1,
                    };
                }
            }
            if (playoff && m.PlaceAwarded is byte awarded) w.FixedPlace = awarded;
        }

        var ordered = playoff
            ? rows.Values.OrderBy(r => r.FixedPlace ?? 0).ThenByDescending(r => reached.GetValueOrDefault(r.ParticipantId)).ThenByDescending(r => r.Wins).ThenBy(r => r.Seed)
            : rows.Values.OrderByDescending(r => r.RankingPoints).ThenByDescending(r => r.Wins).ThenByDescending(r => r.SetsWon - r.SetsLost)
                .ThenByDescending(r => r.PointsWon - r.PointsLost).ThenBy(r => r.Seed);
        return ordered.ToList();
    }

    /// <summary>The participant who won a completed match: by walkover, else by the score.</summary>
    public static int? Winner(TournamentMatchModel m) => m.WalkoverWinnerId
        ?? (m.Score1 > m.Score2 ? m.Participant1Id : m.Score2 > m.Score1 ? m.Participant2Id : null);

    public static int? Loser(TournamentMatchModel m) => Winner(m) is int w ? (m.Participant1Id == w ? m.Participant2Id : m.Participant1Id) : null;
}
