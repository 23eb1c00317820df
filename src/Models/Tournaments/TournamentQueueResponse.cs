using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// Live table queue: per-table "now playing" plus the global FIFO wait list,
/// both computed server-side from the same ALDENO.Tournaments.TableQueuePlanner so web and
/// Android cannot diverge, versioned by Tournament.Version for polling-cursor compatibility.
/// </summary>
public class TournamentQueueResponse
{
    /// <summary>
    /// Copied straight from Tournament.Version so polling clients can compare it against their
    /// cursor.
    /// </summary>
    public long Version { get; set; }
    public byte? TablesCount { get; set; }
    public List<QueueTable> Tables { get; set; } = new();
    public List<QueueEntry> Queue { get; set; } = new();

    /// <summary>
    /// The caller supplies now, so the response depends only on its inputs and its clock can be
    /// controlled.
    /// </summary>
    public static TournamentQueueResponse From(TournamentModel t, DateTime now)
    {
        // A missing table count is passed as zero tables to the planner.
        var plan = TableQueuePlanner.Build(t.Matches, t.TablesCount ?? 0, now);

        // participant id -> display name, resolved once for every blocker.
        var nameByParticipant = new Dictionary<int, string>();
        foreach (var m in t.Matches)
        {
            // Each participant's name is taken from the first match that includes them; later
            // matches don't overwrite it, so a name resolves once.
            if (m.Participant1Id is int p1 && !nameByParticipant.ContainsKey(p1))
            {
                nameByParticipant[p1] = ParticipantName(m.Participant1);
            }
            if (m.Participant2Id is int p2 && !nameByParticipant.ContainsKey(p2))
            {
                nameByParticipant[p2] = ParticipantName(m.Participant2);
            }
        }

        // Tables and queue come from a single plan built with one now value, so both lists
        // describe the same moment.
        return new TournamentQueueResponse
        {
            Version = t.Version,
            TablesCount = t.TablesCount,
            Tables = plan.Tables.Select(slot => new QueueTable
            {
                TableNumber = slot.TableNumber,
                CurrentMatch = slot.CurrentMatch is null ? null : QueueMatch.From(slot.CurrentMatch),
                NextInQueue = slot.NextInQueue is null ? null : QueueMatch.From(slot.NextInQueue)
            }).ToList(),
            Queue = plan.Queue.Select(e => new QueueEntry
            {
                Match = QueueMatch.From(e.Match),
                IsReady = e.IsReady,
                BlockedBy = e.BlockerParticipantIds.Select(id => new QueueBlocker
                {
                    ParticipantId = id,
                    Name = nameByParticipant.TryGetValue(id, out var name) ? name : string.Empty
                }).ToList()
            }).ToList()
        };
    }

    /// <summary>
    /// Custom name first, then player name, then empty; this matches the fallback used on the match
    /// cards.
    /// </summary>
    private static string ParticipantName(TournamentParticipantModel? p) =>
        p?.Player?.CustomName ?? p?.Player?.Name ?? string.Empty;
}

/// <summary>
/// One physical table (1..TablesCount): the live match and the next-in-queue
/// suggestion computed server-side from the same planner the queue endpoint uses.
/// </summary>
public class QueueTable
{
    public int TableNumber { get; set; }
    public QueueMatch? CurrentMatch { get; set; }
    public QueueMatch? NextInQueue { get; set; }
}

/// <summary>
/// One wait-list entry; BlockedBy lists the participants the planner reports as holding this match
/// up.
/// </summary>
public class QueueEntry
{
    public QueueMatch Match { get; set; } = null!;
    public bool IsReady { get; set; }
    public List<QueueBlocker> BlockedBy { get; set; } = new();
}

public class QueueBlocker
{
    public int ParticipantId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class QueueMatch
{
    public int MatchId { get; set; }
    public TournamentMatchStatus Status { get; set; }
    public byte? TableNumber { get; set; }
    public int? Round { get; set; }
    // Group/round split derived from the synthetic round code.
    public int? GroupNumber { get; set; }
    public int? RoundWithinGroup { get; set; }
    public byte CallAttempts { get; set; }
    public int? Participant1Id { get; set; }
    public string Participant1Name { get; set; } = string.Empty;
    public string? Participant1AvatarPath { get; set; }
    /// <summary>
    /// Weaker-hand designation of the participant, so the queue card can show
    /// the same marker as the match card. False when there is no participant.
    /// </summary>
    public bool Participant1WeakHand { get; set; }
    public int? Participant2Id { get; set; }
    public string Participant2Name { get; set; } = string.Empty;
    public string? Participant2AvatarPath { get; set; }
    public bool Participant2WeakHand { get; set; }

    /// <summary>
    /// Same group-round split and name fallback as TournamentMatchResponse, so queue cards and
    /// match cards agree.
    /// </summary>
    public static QueueMatch From(TournamentMatchModel m) => new()
    {
        MatchId = m.Id,
        Status = m.Status,
        TableNumber = m.TableNumber,
        Round = m.Round,
        GroupNumber = GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.GroupOf(m.Round!.Value) : null,
        RoundWithinGroup = GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.RoundWithinGroupOf(m.Round!.Value) : null,
        CallAttempts = m.CallAttempts,
        Participant1Id = m.Participant1Id,
        Participant1Name = m.Participant1?.Player?.CustomName ?? m.Participant1?.Player?.Name ?? string.Empty,
        Participant1AvatarPath = PlayerResponse.GetAvatarPath(m.Participant1?.Player?.Images ?? []),
        Participant1WeakHand = m.Participant1?.HandType == HandType.Right,
        Participant2Id = m.Participant2Id,
        Participant2Name = m.Participant2?.Player?.CustomName ?? m.Participant2?.Player?.Name ?? string.Empty,
        Participant2AvatarPath = PlayerResponse.GetAvatarPath(m.Participant2?.Player?.Images ?? []),
        Participant2WeakHand = m.Participant2?.HandType == HandType.Right
    };
}
