using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// The live table plan: the match at each table, and the queue of drawn matches waiting for one, first in first out by
/// round. A queued match is ready when neither player is busy at a table; the ready ones are the next for the free tables,
/// then for the busy ones.
/// </summary>
public static class TableQueuePlanner
{
    public record Slot(int TableNumber, TournamentMatchModel? CurrentMatch, TournamentMatchModel? NextInQueue);

    public record Entry(TournamentMatchModel Match, bool IsReady, IReadOnlyList<int> BlockerParticipantIds);

    public record Plan(IReadOnlyList<Slot> Tables, IReadOnlyList<Entry> Queue);

    public static bool IsAtTable(TournamentMatchModel m) =>
        m.TableNumber is not null && m.Status is TournamentMatchStatus.Called or TournamentMatchStatus.Playing or TournamentMatchStatus.ResultPendingConfirmation;

    public static Plan Build(IEnumerable<TournamentMatchModel> matches, int tablesCount, DateTime now)
    {
        var all = matches.ToList();
        var atTables = all.Where(IsAtTable).ToList();
        var busy = atTables.SelectMany(m => new[] { m.Participant1Id, m.Participant2Id }).OfType<int>().ToHashSet();
        var queue = TournamentScheduleOrder.OrderForSchedule(all.Where(m => m.Status == TournamentMatchStatus.Scheduled
                                                                            && m.Participant1Id is not null && m.Participant2Id is not null))
            .Select(m => new Entry(m, !busy.Contains(m.Participant1Id!.Value) && !busy.Contains(m.Participant2Id!.Value),
                new[] { m.Participant1Id!.Value, m.Participant2Id!.Value }.Where(busy.Contains).ToList()))
            .ToList();

        // The ready matches, each player once, go to the free tables first, then to the busy ones.
        var taken = new HashSet<int>();
        var next = new Queue<TournamentMatchModel>(queue.Where(e => e.IsReady).Select(e => e.Match)
            .Where(m => taken.Add(m.Participant1Id!.Value) & taken.Add(m.Participant2Id!.Value)));
        var current = Enumerable.Range(1, tablesCount).ToDictionary(n => n, n => atTables.FirstOrDefault(m => m.TableNumber == n));
        var suggested = current.Where(c => c.Value is null).Concat(current.Where(c => c.Value is not null))
            .ToDictionary(c => c.Key, _ => next.TryDequeue(out var m) ? m : null);
        return new Plan(current.Select(c => new Slot(c.Key, c.Value, suggested[c.Key])).ToList(), queue);
    }
}
