/*
 * Checks the scheduler and the standings calculator on tournaments held only in memory. Tournament
 * builds the roster, normalizes the schema and stores the first draw from
 * TournamentScheduler.Start. Add gives new matches running ids and then calls
 * TournamentScheduler.Link once on the whole list. Play fills in results for every open match with
 * two players and stores what TournamentScheduler.Advance returns, so each Play call moves the
 * tournament on by one step. Each test then checks one format's rules: round robin, Swiss, single
 * elimination, groups with a final group, and points in the standings.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tests.Tournaments;

/// <summary>The draw and the standings on tournaments held in memory (matches get ids as if saved).</summary>
public class SchedulingRulesTests
{
    /// <summary>
    /// Participant i gets Id i, PlayerId 100 + i and SeedRating 2000 - i, so a lower id always
    /// means a better seed; with 5 players, P1 has 1999 and P5 has 1995. The schema is normalized
    /// with SetsInMatch 3 and set on the tournament before Start is called.
    /// </summary>
    private static TournamentModel Tournament(int players, TournamentType type, params SchemaStage[] stages)
    {
        var t = new TournamentModel { Id = 1, SetsInMatch = 3, Status = TournamentStatus.InProgress };
        for (int i = 1; i <= players; i++)
            t.Participants.Add(new TournamentParticipantModel { Id = i, PlayerId = 100 + i, SeedRating = 2000 - i, Player = new PlayerModel { Name = "P" + i } });
        t.Schema = SchemaCalculator.Normalize(type, new TournamentSchema { Stages = stages.ToList() }, t.SetsInMatch);
        Add(t, TournamentScheduler.Start(t, DateTime.UtcNow));
        return t;
    }

    /// <summary>
    /// Ids continue from the current count, so a first batch of 10 matches gets ids 1 to 10 and the
    /// next batch starts at 11. Link runs only after the whole batch has been added.
    /// </summary>
    private static void Add(TournamentModel t, IEnumerable<TournamentMatchModel> matches)
    {
        foreach (var m in matches)
        {
            m.Id = t.Matches.Count + 1;
            t.Matches.Add(m);
        }
        TournamentScheduler.Link(t);
    }

    /// <summary>
    /// Gives the lower id first, so a match of 3 against 1 and one of 1 against 3 give the same
    /// key. Reading .Value on a null participant throws, so callers filter out bye matches before
    /// calling this.
    /// </summary>
    private static (int, int) Pair(TournamentMatchModel m) => (Math.Min(m.Participant1Id!.Value, m.Participant2Id!.Value), Math.Max(m.Participant1Id!.Value, m.Participant2Id!.Value));

    /// <summary>Plays every open match with both players: the better seed (lower id) wins 2:0, or as given.</summary>
    private static void Play(TournamentModel t, Func<TournamentMatchModel, bool>? firstWins = null)
    {
        // Completed matches and byes (a missing participant) are skipped.
        foreach (var m in t.Matches.Where(m => m.Status != TournamentMatchStatus.Completed && m.Participant1Id is not null && m.Participant2Id is not null))
        {
            bool first = firstWins?.Invoke(m) ?? m.Participant1Id < m.Participant2Id;
            (m.Score1, m.Score2, m.Status) = (first ? 2 : 0, first ? 0 : 2, TournamentMatchStatus.Completed);
        }
        Add(t, TournamentScheduler.Advance(t, DateTime.UtcNow));
    }

    [Fact]
    public void RoundRobinPlaysEveryPairOnceOneMatchAPlayerARound()
    {
        var t = Tournament(5, TournamentType.RoundRobin);
        // With 5 players there are 5 * 4 / 2 = 10 pairs, so the test expects one match for each
        // pair and no stored bye matches.
        Assert.Equal(10, t.Matches.Count);
        Assert.Equal(10, t.Matches.Select(Pair).Distinct().Count());
        // If each player in a round is distinct, the number of distinct players is twice the
        // number of matches in that round; a repeated player would make the count smaller.
        Assert.All(t.Matches.GroupBy(m => m.Round), r => Assert.Equal(r.Count() * 2, r.SelectMany(m => new[] { m.Participant1Id, m.Participant2Id }).Distinct().Count()));
    }

    [Fact]
    public void SwissPairsByWinsWithoutRematchesAndGivesOneByeEach()
    {
        // With 5 players and 3 rounds, one player sits out in each round.
        var t = Tournament(5, TournamentType.Swiss, new SchemaStage { Stage = TournamentStage.Swiss, Rounds = 3 });
        var first = t.Matches.Where(m => m.Participant2Id is not null).Select(m => (m.Participant1Id, m.Participant2Id)).ToList();
        Assert.Equal([(1, 3), (2, 4)], first.Select(x => (x.Participant1Id!.Value, x.Participant2Id!.Value)).ToList()); // top half meets bottom half
        Assert.Equal(5, t.Matches.Single(m => m.Participant2Id is null).WalkoverWinnerId); // the lowest seed sits out
        Play(t);
        Play(t);
        Play(t);
        Assert.Equal(3, t.Matches.Max(m => m.Round));
        var pairs = t.Matches.Where(m => m.Participant2Id is not null).Select(Pair).ToList();
        // Comparing the distinct pairs with all pairs, as unordered keys, shows that no pair met
        // twice over the three rounds.
        Assert.Equal(pairs.Count, pairs.Distinct().Count());
        Assert.Equal(3, t.Matches.Count(m => m.Participant2Id is null));
        // Three byes going to three different players means no one sat out twice.
        Assert.Equal(3, t.Matches.Where(m => m.Participant2Id is null).Select(m => m.WalkoverWinnerId).Distinct().Count());
    }

    [Fact]
    public void PlayoffSeedsByesMovesWinnersOnAndRanksByElimination()
    {
        // With 6 players the bracket has 2 byes, which go to seeds 1 and 2.
        var t = Tournament(6, TournamentType.SingleElimination);
        var firstRound = t.Matches.Where(m => m.Round == 1 && m.Bracket == BracketKind.Playoff).ToList();
        Assert.Equal([1, 2], firstRound.Where(m => m.IsWalkover).Select(m => m.WalkoverWinnerId!.Value).Order().ToArray()); // the top seeds skip round 1
        // Advance is called before anything is played, so the bye winners move on before the first
        // real results.
        Add(t, TournamentScheduler.Advance(t, DateTime.UtcNow));
        Play(t, m => m.Participant1Id > m.Participant2Id); // upsets: 5 beats 4, 6 beats 3
        Play(t);
        Play(t);
        var standings = new TournamentStandingsCalculator().Calculate(t).ToList();
        var final = t.Matches.Single(m => m.PlaceAwarded == 1);
        var third = t.Matches.Single(m => m.Bracket == BracketKind.ThirdPlace);
        int Place(int? participant) => standings.Single(s => s.ParticipantId == participant).Place;
        // The final's winner is expected in place 1 and its loser in place 2.
        Assert.Equal((1, 2), (Place(TournamentStandingsCalculator.Winner(final)), Place(TournamentStandingsCalculator.Loser(final))));
        Assert.Equal((3, 4), (Place(TournamentStandingsCalculator.Winner(third)), Place(TournamentStandingsCalculator.Loser(third))));
        // The two players who lost in the first round share place 5 instead of taking places 5 and
        // 6.
        Assert.Equal([5, 5], standings.Where(s => s.Place > 4).Select(s => s.Place).ToArray());
    }

    [Fact]
    public void GroupsSendTheirLeadersToAFinalGroupThatCarriesTheirMatchOver()
    {
        // With 8 players in groups of 4 and the top 2 of each advancing, the final group has 4
        // players.
        var t = Tournament(8, TournamentType.RoundRobin,
            new SchemaStage { Stage = TournamentStage.Groups, GroupSize = 4, Advance = 2 }, new SchemaStage { Stage = TournamentStage.FinalGroup });
        // The group is read back from the round number, and only groups 1 and 2 appear.
        Assert.Equal([1, 2], t.Matches.Select(m => GroupRoundCoding.GroupOf(m.Round!.Value)).Distinct().Order().ToArray());
        // One Play completes every group match, because all of them are in the draw and Play takes
        // every open match with two players.
        Play(t);
        var final = t.Matches.Where(m => m.Bracket == BracketKind.FinalGroup).ToList();
        // 4 leaders give 4 * 3 / 2 = 6 final-group matches.
        Assert.Equal(6, final.Count);
        // Group 1 is seeds 1,4,5,8 and group 2 seeds 2,3,6,7: 1-4 and 2-3 met already and are not replayed.
        var carried = SecondStageBuilder.CarryOverPairs(t);
        Assert.Equal([(1, 4), (2, 3)], carried.Order().ToArray());
        // Final-group matches between players who already met in a group arrive already completed.
        Assert.All(final.Where(m => carried.Contains(Pair(m))),
            m => Assert.Equal(TournamentMatchStatus.Completed, m.Status));
    }

    [Fact]
    public void StandingsRankByPointsWhereAWalkoverLossScoresNothing()
    {
        var t = Tournament(3, TournamentType.RoundRobin);
        // ToDictionary throws on a repeated key, so this also checks that each pair has exactly
        // one match.
        var byPair = t.Matches.ToDictionary(Pair);
        void Result(TournamentMatchModel m, decimal s1, decimal s2, int? walkover = null) =>
            (m.Score1, m.Score2, m.Status, m.IsWalkover, m.WalkoverWinnerId) = (s1, s2, TournamentMatchStatus.Completed, walkover is not null, walkover);
        // The scores follow whichever side holds participant 1, because the stored order of the
        // pair is not fixed.
        Result(byPair[(1, 2)], byPair[(1, 2)].Participant1Id == 1 ? 2 : 1, byPair[(1, 2)].Participant1Id == 1 ? 1 : 2); // 1 beats 2, 2:1
        // A walkover is recorded as 0:0 with winner 2, so the points come only from
        // WalkoverWinnerId.
        Result(byPair[(2, 3)], 0, 0, 2);  // 2 wins by walkover
        Result(byPair[(1, 3)], byPair[(1, 3)].Participant1Id == 3 ? 2 : 0, byPair[(1, 3)].Participant1Id == 3 ? 0 : 2); // 3 beats 1
        var rows = new TournamentStandingsCalculator().Calculate(t).ToList();
        // 1: win + loss = 3 points, 2: loss + walkover win = 3, 3: win + walkover loss = 2; 1 leads 2 on sets (3:3 vs 1:2).
        Assert.Equal([(1, 3), (2, 3), (3, 2)], rows.Select(r => (r.ParticipantId, r.RankingPoints)).ToArray());
        Assert.Equal(1, rows.Single(r => r.ParticipantId == 2).WalkoverWins);
    }
}
