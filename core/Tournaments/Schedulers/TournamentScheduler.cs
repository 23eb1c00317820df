using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Tournaments.Schedulers;

/// <summary>Round codes of group stages: the group times 1000 plus the round within the group.</summary>
public static class GroupRoundCoding
{
    /// <summary>
    /// A round within a group must stay below 1000, or it spills into the next group's codes; plain
    /// rounds must stay below 1000 to count as ungrouped.
    /// </summary>
    private const int Factor = 1000;

    public static int Code(int group, int round) => group * Factor + round;
    /// <summary>
    /// A null round compares as false, so a match without a round is never a group round.
    /// </summary>
    public static bool IsGroupRound(int? round) => round >= Factor;
    public static int GroupOf(int round) => round / Factor;
    public static int RoundWithinGroupOf(int round) => round % Factor;
}

/// <summary>
/// Draws the matches of a tournament's format: groups play round robins (circle method), swiss groups are paired round by
/// round (first by seed halves, then by wins without rematches, a bye to the lowest player without one), a playoff is a
/// seeded single-elimination bracket with an optional third-place match.
/// </summary>
public static class TournamentScheduler
{
    /// <summary>Seeds the active participants (seed rating, else the hand's rating, else 1000) and draws the first stage.</summary>
    public static List<TournamentMatchModel> Start(TournamentModel t, DateTime now)
    {
        // Ties in rating fall to the earlier registration, then the lower id, so the same field
        // always gets the same seeds.
        var players = t.Participants.Where(p => p.IsActive)
            .OrderByDescending(p => p.SeedRating ?? p.Player?.Hands.FirstOrDefault(h => h.HandType == p.HandType)?.Rating ?? HandModel.DefaultRating)
            .ThenBy(p => p.RegisteredAt).ThenBy(p => p.Id).ToList();
        for (int i = 0; i < players.Count; i++) players[i].SeedNumber = i + 1;
        // Needs a schema with at least one stage.
        return Draw(t, t.Schema!.Stages[0], players, now);
    }

    /// <summary>
    /// After results: moves playoff winners (and semifinal losers) on, pairs the next swiss round of a finished round, and
    /// draws the second stage once the first is over. Returns the new matches.
    /// </summary>
    public static List<TournamentMatchModel> Advance(TournamentModel t, DateTime now)
    {
        // Place skips a player who is already in the target match, so walking every completed
        // match on each call moves nobody twice.
        foreach (var m in t.Matches.Where(m => m.Status == TournamentMatchStatus.Completed))
        {
            Place(t, m.NextMatchId, m.NextMatchSlot, TournamentStandingsCalculator.Winner(m));
            Place(t, m.LoserNextMatchId, m.LoserNextMatchSlot, TournamentStandingsCalculator.Loser(m));
        }
        var stages = t.Schema?.Stages ?? new();
        var created = new List<TournamentMatchModel>();
        if (stages.Count == 0) return created;
        var first = t.Matches.Where(m => SchemaCalculator.StageOf(m.Bracket) == stages[0].Stage).ToList();
        if (stages[0].Stage == TournamentStage.Swiss)
        {
            foreach (var group in first.GroupBy(GroupOf))
            {
                // A bye match has only Participant1, so the nulls are dropped; a player with
                // several matches appears once.
                var players = group.SelectMany(m => new[] { m.Participant1, m.Participant2 }).OfType<TournamentParticipantModel>().DistinctBy(p => p.Id)
                    .OrderBy(p => p.SeedNumber).ToList();
                int round = group.Max(RoundOf);
                // The next round is paired only when every match of the group's latest round is
                // done and the round count is not reached.
                if (group.All(m => m.Status == TournamentMatchStatus.Completed) && round < SwissRounds(stages[0], players.Count))
                    created.AddRange(SwissRound(t, stages[0], players, group.ToList(), round + 1, group.Key, now));
            }
        }
        // The second stage is drawn only in a call that paired no swiss round, and only if none of
        // its matches exist yet, so it is never drawn twice.
        if (created.Count == 0 && stages.Count > 1 && first.Count > 0 && first.All(m => m.Status == TournamentMatchStatus.Completed)
            && !t.Matches.Any(m => SchemaCalculator.StageOf(m.Bracket) == stages[1].Stage))
            created.AddRange(SecondStageBuilder.Build(t, stages[0], stages[1], first, now));
        return created;
    }

    /// <summary>Links saved playoff matches to the matches their winners (and semifinal losers) go to; true when any changed.</summary>
    public static bool Link(TournamentModel t)
    {
        // Matches of a round are taken in id order, which must follow the creation order of
        // Bracket so that positions line up; a missing round counts as round 1.
        var rounds = t.Matches.Where(m => m.Bracket == BracketKind.Playoff).GroupBy(m => m.Round ?? 1).OrderBy(g => g.Key)
            .Select(g => g.OrderBy(m => m.Id).ToList()).ToList();
        var third = t.Matches.FirstOrDefault(m => m.Bracket == BracketKind.ThirdPlace);
        bool changed = false;
        // The last round is the final and has no next match.
        for (int r = 0; r < rounds.Count - 1; r++)
        {
            for (int i = 0; i < rounds[r].Count; i++)
            {
                var m = rounds[r][i];
                // Matches already linked are left alone, so a second call changes nothing and
                // returns false.
                if (m.NextMatchId is not null) continue;
                // Match i feeds match i / 2 in the slot i % 2 + 1; for example, match 3 feeds
                // match 1, slot 2.
                m.NextMatchId = rounds[r + 1][i / 2].Id;
                m.NextMatchSlot = (byte)(i % 2 + 1);
                // Only the semifinals, the round before the final, send their losers to the
                // third-place match.
                if (third is not null && r == rounds.Count - 2)
                {
                    m.LoserNextMatchId = third.Id;
                    m.LoserNextMatchSlot = (byte)(i % 2 + 1);
                }
                changed = true;
            }
        }
        return changed;
    }

    internal static List<TournamentMatchModel> Draw(TournamentModel t, SchemaStage stage, IReadOnlyList<TournamentParticipantModel> players, DateTime now)
    {
        var groups = Split(players, stage.GroupSize);
        // Group numbers start at 1 and are used only with several groups; a single group keeps
        // plain round numbers.
        int? Group(int g) => groups.Count > 1 ? g + 1 : null;
        return stage.Stage switch
        {
            TournamentStage.Swiss => groups.SelectMany((g, i) => SwissRound(t, stage, g, [], 1, Group(i), now)).ToList(),
            TournamentStage.Playoff => Bracket(t, stage, players, now),
            TournamentStage.FinalGroup => RoundRobin(t, stage, players, null, BracketKind.FinalGroup, now),
            _ => groups.SelectMany((g, i) => RoundRobin(t, stage, g, Group(i), BracketKind.Group, now)).ToList(),
        };
    }

    /// <summary>Players split into groups of about the given size, seeds dealt in a serpentine.</summary>
    internal static List<List<TournamentParticipantModel>> Split(IReadOnlyList<TournamentParticipantModel> players, int? groupSize)
    {
        // The group count is the player count divided by the size, rounded up; 10 players with
        // size 4 give 3 groups. A size below 2 or not below the player count gives one group.
        int count = groupSize is int size && size >= 2 && size < players.Count ? (players.Count + size - 1) / size : 1;
        var groups = Enumerable.Range(0, count).Select(_ => new List<TournamentParticipantModel>()).ToList();
        for (int i = 0; i < players.Count; i++)
        {
            int row = i / count, col = i % count;
            // Odd rows run backwards: with 3 groups, seeds 1, 2, 3 go to groups 1, 2, 3 and seeds
            // 4, 5, 6 to groups 3, 2, 1. Group sizes differ by at most one.
            groups[row % 2 == 0 ? col : count - 1 - col].Add(players[i]);
        }
        return groups;
    }

    internal static List<TournamentMatchModel> RoundRobin(TournamentModel t, SchemaStage stage, IReadOnlyList<TournamentParticipantModel> players,
        int? group, BracketKind bracket, DateTime now)
    {
        var ring = players.Cast<TournamentParticipantModel?>().ToList();
        // With an odd count, a null joins the ring; whoever faces it sits the round out, and no
        // match is made.
        if (ring.Count % 2 == 1) ring.Add(null);
        var matches = new List<TournamentMatchModel>();
        // n places in the ring give n - 1 rounds, in which everyone meets everyone once.
        for (int r = 1; r < ring.Count; r++)
        {
            // Place i meets its mirror from the end.
            for (int i = 0; i < ring.Count / 2; i++)
                if (ring[i] is { } a && ring[^(i + 1)] is { } b)
                    matches.Add(New(t, stage, a, b, Code(group, r), bracket, now));
            // Place 0 stays put while the last place moves to place 1, turning the rest of the
            // ring by one.
            var last = ring[^1];
            ring.RemoveAt(ring.Count - 1);
            ring.Insert(1, last);
        }
        return matches;
    }

    /// <summary>
    /// By default the round count is log2 of the player count, rounded up (12 players give 4). It
    /// is kept between 1 and players - 1, so 3 players play 2 rounds.
    /// </summary>
    internal static int SwissRounds(SchemaStage stage, int players) =>
        Math.Clamp(stage.Rounds ?? (int)Math.Ceiling(Math.Log2(Math.Max(players, 2))), 1, Math.Max(players - 1, 1));

    /// <summary>A swiss round: round 1 pairs the top half with the bottom half; later rounds pair by wins without rematches.</summary>
    internal static List<TournamentMatchModel> SwissRound(TournamentModel t, SchemaStage stage, IReadOnlyList<TournamentParticipantModel> players,
        List<TournamentMatchModel> played, int round, int? group, DateTime now)
    {
        var wins = players.ToDictionary(p => p.Id, p => played.Count(m => TournamentStandingsCalculator.Winner(m) == p.Id));
        // In round 1 everyone has 0 wins, so the order is by seed alone.
        var order = players.OrderByDescending(p => round == 1 ? 0 : wins[p.Id]).ThenBy(p => p.SeedNumber).ToList();
        var matches = new List<TournamentMatchModel>();
        if (order.Count % 2 == 1)
        {
            // The bye goes to the lowest player in the order who has had no bye yet; if everyone
            // has had one, it goes to the last player.
            var bye = order.LastOrDefault(p => !played.Any(m => m.Participant2Id == null && m.Participant1Id == p.Id)) ?? order[^1];
            order.Remove(bye);
            var m = New(t, stage, bye, null, Code(group, round), BracketKind.Swiss, now);
            (m.Status, m.IsWalkover, m.WalkoverWinnerId, m.EndedAt) = (TournamentMatchStatus.Completed, true, bye.Id, now);
            matches.Add(m);
        }
        if (round == 1)
        {
            int half = order.Count / 2;
            // After any bye, seed i meets seed i + half: with 8 players, 1 meets 5 and 2 meets 6.
            for (int i = 0; i < half; i++) matches.Add(New(t, stage, order[i], order[i + half], Code(group, round), BracketKind.Swiss, now));
            return matches;
        }
        bool Met(int a, int b) => played.Any(m => (m.Participant1Id == a && m.Participant2Id == b) || (m.Participant1Id == b && m.Participant2Id == a));
        while (order.Count > 1)
        {
            var a = order[0];
            // The top remaining player takes the first player below who has not met him yet; if he
            // has met all of them, the next one in the order is taken as a rematch.
            var b = order.Skip(1).FirstOrDefault(p => !Met(a.Id, p.Id)) ?? order[1];
            order.Remove(a);
            order.Remove(b);
            matches.Add(New(t, stage, a, b, Code(group, round), BracketKind.Swiss, now));
        }
        return matches;
    }

    /// <summary>A seeded elimination bracket (1 meets the lowest seed); a first-round match without an opponent is a bye.</summary>
    internal static List<TournamentMatchModel> Bracket(TournamentModel t, SchemaStage stage, IReadOnlyList<TournamentParticipantModel> players, DateTime now)
    {
        int size = 1;
        while (size < players.Count) size *= 2;
        var order = new List<int> { 1 };
        while (order.Count < size) order = order.SelectMany(s => new[] { s, order.Count * 2 + 1 - s }).ToList();
        int rounds = (int)Math.Log2(size);
        var matches = new List<TournamentMatchModel>();
        for (int r = 1; r <= rounds; r++)
        {
            // Round r has size >> r matches; 8 places give 4, then 2, then 1.
            for (int i = 0; i < size >> r; i++)
            {
                // Only the first round gets players; a place above the player count stays empty.
                // Later rounds are filled by Place once Link has set the next matches.
                TournamentParticipantModel? Seed(int position) => r == 1 && order[position] <= players.Count ? players[order[position] - 1] : null;
                var m = New(t, stage, Seed(2 * i), Seed(2 * i + 1), r, BracketKind.Playoff, now);
                m.PlaceAwarded = r == rounds ? (byte)1 : null;
                // With exactly one player in the match, that player goes through as a walkover.
                if (r == 1 && (m.Participant1Id is null) != (m.Participant2Id is null))
                    (m.Status, m.IsWalkover, m.WalkoverWinnerId, m.EndedAt) = (TournamentMatchStatus.Completed, true, m.Participant1Id ?? m.Participant2Id, now);
                matches.Add(m);
            }
        }
        // A third-place match needs semifinals, so there must be at least two rounds. It has the
        // final's round number.
        if (stage.ThirdPlace && rounds >= 2)
        {
            var third = New(t, stage, null, null, rounds, BracketKind.ThirdPlace, now);
            third.PlaceAwarded = 3;
            matches.Add(third);
        }
        return matches;
    }

    internal static int? GroupOf(TournamentMatchModel m) => GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.GroupOf(m.Round!.Value) : null;

    private static int RoundOf(TournamentMatchModel m) => GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.RoundWithinGroupOf(m.Round!.Value) : m.Round ?? 0;

    private static int Code(int? group, int round) => group is int g ? GroupRoundCoding.Code(g, round) : round;

    private static void Place(TournamentModel t, int? matchId, byte? slot, int? participantId)
    {
        // Nothing happens with no target, no participant to place, a target that is not loaded, or
        // a participant already there.
        if (matchId is null || participantId is null || t.Matches.FirstOrDefault(m => m.Id == matchId) is not { } next
            || next.Participant1Id == participantId || next.Participant2Id == participantId) return;
        // An occupied slot is never overwritten.
        if (slot == 1 && next.Participant1Id is null)
        {
            next.Participant1Id = participantId;
            next.Participant1 = t.Participants.FirstOrDefault(p => p.Id == participantId);
        }
        else if (slot == 2 && next.Participant2Id is null)
        {
            next.Participant2Id = participantId;
            next.Participant2 = t.Participants.FirstOrDefault(p => p.Id == participantId);
        }
    }

    internal static TournamentMatchModel New(TournamentModel t, SchemaStage stage, TournamentParticipantModel? a, TournamentParticipantModel? b,
        int round, BracketKind bracket, DateTime now) => new()
    {
        TournamentId = t.Id, Participant1Id = a?.Id, Participant1 = a, Participant2Id = b?.Id, Participant2 = b, Round = round,
        Bracket = bracket, SetsToWin = stage.SetsToWin, Status = TournamentMatchStatus.Scheduled, ScheduledAt = now,
    };
}

/// <summary>The second stage, drawn from the leaders of the first stage's groups.</summary>
public static class SecondStageBuilder
{
    /// <summary>
    /// Takes the leading players of each group (by place, then group) into the playoff or the final group. In a final group
    /// the players who already met in the first stage carry that result over instead of playing again.
    /// </summary>
    public static List<TournamentMatchModel> Build(TournamentModel t, SchemaStage first, SchemaStage second, List<TournamentMatchModel> firstMatches, DateTime now)
    {
        var groups = firstMatches.GroupBy(TournamentScheduler.GroupOf).ToList();
        // Unless set in the schema, two players go through from each of several groups, or four
        // from a single one.
        int advance = first.Advance ?? (groups.Count > 1 ? 2 : 4);
        var byId = t.Participants.ToDictionary(p => p.Id);
        // All group winners come first, in group order, then all runners-up; Draw seeds by this
        // list order. An ungrouped stage counts as group 0.
        var leaders = groups.SelectMany(g => TournamentStandingsCalculator.Table(g.ToList(), t.Participants).Take(advance)
                .Select((row, place) => (row.ParticipantId, place, Group: g.Key ?? 0)))
            .OrderBy(x => x.place).ThenBy(x => x.Group).Select(x => byId[x.ParticipantId]).ToList();
        var matches = TournamentScheduler.Draw(t, second, leaders, now);
        foreach (var m in matches.Where(m => m.Bracket == BracketKind.FinalGroup))
        {
            // A first-stage meeting of the same pair counts in either slot order.
            var earlier = firstMatches.FirstOrDefault(f => f.Status == TournamentMatchStatus.Completed && Same(f, m.Participant1Id, m.Participant2Id));
            if (earlier is null) continue;
            // When the pair sits in swapped slots, the scores are swapped too.
            bool same = earlier.Participant1Id == m.Participant1Id;
            (m.Score1, m.Score2) = same ? (earlier.Score1, earlier.Score2) : (earlier.Score2, earlier.Score1);
            (m.IsWalkover, m.WalkoverWinnerId, m.Status, m.ConfirmedBySystem, m.EndedAt) =
                (earlier.IsWalkover, earlier.WalkoverWinnerId, TournamentMatchStatus.Completed, true, now);
        }
        return matches;
    }

    /// <summary>Pairs of a final group (the lower participant id first) whose result was carried over from the first stage.</summary>
    public static IReadOnlySet<(int, int)> CarryOverPairs(TournamentModel t)
    {
        var firstStage = t.Matches.Where(m => m.Bracket is BracketKind.Group or BracketKind.Swiss).ToList();
        // Pairs are stored lower id first, so a lookup finds them whatever the slot order.
        return t.Matches.Where(m => m.Bracket == BracketKind.FinalGroup && m.Participant1Id is int && m.Participant2Id is int
                                    && firstStage.Any(f => Same(f, m.Participant1Id, m.Participant2Id)))
            .Select(m => (Math.Min(m.Participant1Id!.Value, m.Participant2Id!.Value), Math.Max(m.Participant1Id!.Value, m.Participant2Id!.Value)))
            .ToHashSet();
    }

    private static bool Same(TournamentMatchModel m, int? a, int? b) =>
        (m.Participant1Id == a && m.Participant2Id == b) || (m.Participant1Id == b && m.Participant2Id == a);
}
