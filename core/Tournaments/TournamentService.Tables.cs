/*
 * Manages the tables of a running tournament and the format it plays. The table methods go through
 * RunningMatchAsync, check the match against TableQueuePlanner.IsAtTable and the other matches'
 * TableNumber, then save; Call is the one place that seats a pair. The settings methods pass a
 * lambda to ManageAsync. ManageAsync loads the tournament, checks rights and that it is not over,
 * and applies the lambda; then it reschedules a running tournament and saves, while an error from
 * the lambda stops before the save. ChangeFormatAsync first lists the fields the type cannot play,
 * then lets TournamentFormatChange.ScopeOf decide whether the plan, the later stages of the drawn
 * schema, or nothing may change.
 */
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Types;

namespace ALDENO.Tournaments;

// The tables of a running tournament, the sets of its stages and its format.
public partial interface ITournamentService
{
    /// <summary>
    /// OccupiedBy carries the busy table's number when TableOccupied is returned.
    /// </summary>
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error, byte? OccupiedBy)> CallMatchAsync(int tournamentId, int matchId, int requesterId,
        byte? tableNumber, CancellationToken cancellationToken);

    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> MoveMatchAsync(int tournamentId, int matchId, int requesterId, byte tableNumber,
        CancellationToken cancellationToken);

    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> UnassignMatchAsync(int tournamentId, int matchId, int requesterId,
        CancellationToken cancellationToken);

    Task<(TournamentModel? Tournament, TournamentServiceError? Error)> SetTablesCountAsync(int tournamentId, int requesterId, bool canManage, byte tablesCount,
        CancellationToken cancellationToken);

    Task<(TournamentModel? Tournament, TournamentServiceError? Error)> FillFreeTablesAsync(int tournamentId, int requesterId, bool canManage,
        CancellationToken cancellationToken);

    Task<(TournamentModel? Tournament, TournamentServiceError? Error)> SetStageSetsAsync(int tournamentId, int requesterId, bool canManage,
        TournamentStage stage, byte setsToWin, CancellationToken cancellationToken);

    Task<(TournamentModel? Tournament, TournamentServiceError? Error, IReadOnlyList<string>? InapplicableFields)> ChangeFormatAsync(int tournamentId,
        int requesterId, bool canManage, TournamentType tournamentType, TournamentSchema? schema, CancellationToken cancellationToken);
}

public partial class TournamentService
{
    /// <summary>
    /// Upper bound for TablesCount, and the bound for a named table number when TablesCount is not
    /// set.
    /// </summary>
    public const int MaxTables = 50;

    /// <summary>A match of a running tournament (the caller's rights were checked before).</summary>
    private async Task<(TournamentModel?, TournamentMatchModel?, TournamentServiceError?)> RunningMatchAsync(int tournamentId, int matchId, CancellationToken ct)
    {
        var t = await LoadAsync(tournamentId, ct);
        var m = t?.Matches.FirstOrDefault(x => x.Id == matchId);
        if (m is null) return (null, null, TournamentServiceError.MatchNotFound);
        // A match found in a tournament that is not in progress gives InvalidInput rather than a
        // not-found error.
        return t!.Status == TournamentStatus.InProgress ? (t, m, null) : (null, null, TournamentServiceError.InvalidInput);
    }

    /// <summary>
    /// The match other than except that sits at table; matches that keep a TableNumber but are not
    /// at the table according to IsAtTable do not count.
    /// </summary>
    private static TournamentMatchModel? AtTable(TournamentModel t, int table, TournamentMatchModel except) =>
        t.Matches.FirstOrDefault(x => x != except && x.TableNumber == table && TableQueuePlanner.IsAtTable(x));

    private static void Call(TournamentMatchModel m, byte table, DateTime now)
    {
        (m.TableNumber, m.Status, m.CalledAt) = (table, TournamentMatchStatus.Called, now);
        // Counts every call, so calling the same pair again increments it too.
        m.CallAttempts++;
    }

    /// <summary>
    /// Calls (or calls again) a drawn pair to a table: the given one, else its own, else the first free one. The table must
    /// be free and neither player busy at another table.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error, byte? OccupiedBy)> CallMatchAsync(int tournamentId, int matchId,
        int requesterId, byte? tableNumber, CancellationToken cancellationToken)
    {
        var (t, m, error) = await RunningMatchAsync(tournamentId, matchId, cancellationToken);
        if (error is not null) return (null, error, null);
        // Only Scheduled or Called pairs can be called; a Called pair may be called again.
        if (m!.Status is not (TournamentMatchStatus.Scheduled or TournamentMatchStatus.Called)) return (null, TournamentServiceError.MatchNotCallable, null);
        if (m.Participant1Id is null || m.Participant2Id is null) return (null, TournamentServiceError.MatchNotReady, null);
        // Without TablesCount, any table up to MaxTables may be named, but none is picked
        // automatically.
        int tables = t!.TablesCount ?? MaxTables;
        // The given table comes first, then the table a Called pair already holds, then the first
        // free table from 1. When none is free, or TablesCount is unset, FirstOrDefault yields 0,
        // which the next check rejects; with 3 tables all busy, the caller gets
        // TableNumberRequired.
        var table = tableNumber ?? (m.Status == TournamentMatchStatus.Called ? m.TableNumber : null)
            ?? (byte?)Enumerable.Range(1, t.TablesCount ?? 0).FirstOrDefault(n => AtTable(t, n, m) is null);
        if (table is null or 0) return (null, TournamentServiceError.TableNumberRequired, null);
        if (table > tables) return (null, TournamentServiceError.TableNumberOutOfRange, null);
        // The pair's own table does not count as occupied, since AtTable skips m.
        if (AtTable(t, table.Value, m) is not null) return (null, TournamentServiceError.TableOccupied, table);
        // Refuses when either participant, in either seat, is in another match that is at a table.
        if (t.Matches.Any(x => x != m && TableQueuePlanner.IsAtTable(x) && (x.Participant1Id is int a && (a == m.Participant1Id || a == m.Participant2Id)
                                                                        || x.Participant2Id is int b && (b == m.Participant1Id || b == m.Participant2Id))))
            return (null, TournamentServiceError.PlayerAlreadyAtTable, null);
        Call(m, table.Value, Now);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (m, null, null);
    }

    /// <summary>Moves a pair at a table to another one; a pair already there takes the freed table.</summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> MoveMatchAsync(int tournamentId, int matchId, int requesterId,
        byte tableNumber, CancellationToken cancellationToken)
    {
        var (t, m, error) = await RunningMatchAsync(tournamentId, matchId, cancellationToken);
        if (error is not null) return (null, error);
        if (tableNumber < 1 || tableNumber > (t!.TablesCount ?? MaxTables)) return (null, TournamentServiceError.TableNumberOutOfRange);
        if (!TableQueuePlanner.IsAtTable(m!)) return (null, TournamentServiceError.MatchNotAssigned);
        // With m at table 2 moved to table 5 where another pair sits, that pair goes to table 2.
        // Moving m to its own table changes nothing.
        if (AtTable(t, tableNumber, m) is { } other) other.TableNumber = m.TableNumber;
        m.TableNumber = tableNumber;
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (m, null);
    }

    /// <summary>Frees the match's table; a called or playing pair goes back to the queue.</summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> UnassignMatchAsync(int tournamentId, int matchId, int requesterId,
        CancellationToken cancellationToken)
    {
        var (t, m, error) = await RunningMatchAsync(tournamentId, matchId, cancellationToken);
        if (error is not null) return (null, error);
        if (!TableQueuePlanner.IsAtTable(m!)) return (null, TournamentServiceError.MatchNotAssigned);
        m!.TableNumber = null;
        // Other statuses keep their state and only lose the table.
        if (m.Status is TournamentMatchStatus.Called or TournamentMatchStatus.Playing) (m.Status, m.StartedAt) = (TournamentMatchStatus.Scheduled, null);
        await SaveAsync(t!, TournamentChange.Matches, cancellationToken);
        return (m, null);
    }

    /// <summary>A manager's change of a tournament that is not over.</summary>
    private async Task<(TournamentModel?, TournamentServiceError?)> ManageAsync(int tournamentId, bool mayManage,
        Func<TournamentModel, TournamentServiceError?> change, TournamentChange kind, CancellationToken ct)
    {
        var t = await LoadAsync(tournamentId, ct);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound);
        if (!mayManage) return (null, TournamentServiceError.NotOrganizer);
        // Checked before the change, so a tournament that is over is never modified.
        if (IsOver(t)) return (null, TournamentServiceError.InvalidInput);
        if (change(t) is { } error) return (null, error);
        // Only a running tournament is rescheduled; before the start, the change is just saved.
        if (t.Status == TournamentStatus.InProgress) await RescheduleAsync(t, ct);
        await SaveAsync(t, kind, ct);
        return (t, null);
    }

    /// <summary>The venue's tables; not fewer than the highest table in use. New tables take the next pairs when auto-call is on.</summary>
    public Task<(TournamentModel? Tournament, TournamentServiceError? Error)> SetTablesCountAsync(int tournamentId, int requesterId, bool canManage,
        byte tablesCount, CancellationToken cancellationToken) => ManageAsync(tournamentId, canManage, t =>
    {
        // Zero is refused, as is anything above MaxTables.
        if (tablesCount is < 1 or > MaxTables) return TournamentServiceError.TableNumberOutOfRange;
        // A pair at table 7 refuses a count of 5 until it is moved or unassigned.
        if (t.Matches.Any(m => TableQueuePlanner.IsAtTable(m) && m.TableNumber > tablesCount)) return TournamentServiceError.TablesInUse;
        t.TablesCount = tablesCount;
        return null;
    }, TournamentChange.Settings, cancellationToken);

    /// <summary>Calls the next ready pairs of the queue to the free tables, whether auto-call is on or not.</summary>
    public Task<(TournamentModel? Tournament, TournamentServiceError? Error)> FillFreeTablesAsync(int tournamentId, int requesterId, bool canManage,
        CancellationToken cancellationToken) => ManageAsync(tournamentId, canManage, t =>
    {
        if (t.Status != TournamentStatus.InProgress) return TournamentServiceError.InvalidInput;
        // The queue plan is built from the current matches; each slot the planner reports as
        // having no current match and a NextInQueue gets that pair called.
        foreach (var slot in TableQueuePlanner.Build(t.Matches, t.TablesCount ?? 0, Now).Tables.Where(s => s.CurrentMatch is null && s.NextInQueue is not null))
            Call(slot.NextInQueue!, (byte)slot.TableNumber, Now);
        return null;
    }, TournamentChange.Matches, cancellationToken);

    /// <summary>The sets to win in a stage of the format (the planned one before the start); its matches not begun yet follow.</summary>
    public Task<(TournamentModel? Tournament, TournamentServiceError? Error)> SetStageSetsAsync(int tournamentId, int requesterId, bool canManage,
        TournamentStage stage, byte setsToWin, CancellationToken cancellationToken) => ManageAsync(tournamentId, canManage, t =>
    {
        // Sets to win stay within 1 to 5.
        if (setsToWin is < 1 or > 5) return TournamentServiceError.TournamentSetsToWinOutOfRange;
        // Before the start with no plan, the type's default schema is created first so the stage
        // can be found; ladders get none.
        if (BeforeStart(t) && t.Plan is null && t.TournamentType is TournamentType type and not TournamentType.Ladder)
            t.Plan = SchemaCalculator.DefaultSchemaFor(type, t.SetsInMatch);
        // Before the start the plan is edited, afterwards the Schema.
        var format = BeforeStart(t) ? t.Plan : t.Schema;
        // Every entry of that stage in the format changes, not just the first.
        var stages = format?.Stages.Where(s => s.Stage == stage).ToList() ?? [];
        if (stages.Count == 0) return TournamentServiceError.StageNotInFormat;
        stages.ForEach(s => s.SetsToWin = setsToWin);
        // Only matches not begun follow; playing, pending and completed matches keep the sets they
        // were played to.
        foreach (var m in t.Matches.Where(m => SchemaCalculator.StageOf(m.Bracket) == stage
                                               && m.Status is TournamentMatchStatus.Scheduled or TournamentMatchStatus.Called))
            m.SetsToWin = setsToWin;
        // The schema is a column converted from the object: a new instance marks it changed.
        if (BeforeStart(t)) t.Plan = Copy(t.Plan!);
        else t.Schema = Copy(t.Schema!);
        return null;
    }, TournamentChange.Settings, cancellationToken);

    /// <summary>
    /// A new list holding the same stage objects.
    /// </summary>
    private static TournamentSchema Copy(TournamentSchema s) => new() { Layout = s.Layout, Stages = s.Stages.ToList() };

    /// <summary>
    /// Replaces the type and the format as far as <see cref="TournamentFormatChange.ScopeOf"/> allows: all of it before the
    /// start; while running only the stages not drawn yet (the type and the drawn stages stay); nothing after. Stages and
    /// settings that do not fit the type are named back.
    /// </summary>
    public async Task<(TournamentModel? Tournament, TournamentServiceError? Error, IReadOnlyList<string>? InapplicableFields)> ChangeFormatAsync(
        int tournamentId, int requesterId, bool canManage, TournamentType tournamentType, TournamentSchema? schema, CancellationToken cancellationToken)
    {
        // Set inside the lambda and returned only with FormatNotAllowed.
        IReadOnlyList<string>? fields = null;
        var (t, error) = await ManageAsync(tournamentId, canManage, t =>
        {
            // A ladder cannot change format, and no tournament can become one.
            if (t.TournamentType == TournamentType.Ladder || tournamentType == TournamentType.Ladder) return TournamentServiceError.TournamentIsLadder;
            fields = InapplicableFields(tournamentType, schema);
            if (fields.Count > 0) return TournamentServiceError.FormatNotAllowed;
            // Normalization runs only after the given fields pass.
            var normalized = SchemaCalculator.Normalize(tournamentType, schema, t.SetsInMatch);
            switch (TournamentFormatChange.ScopeOf(t))
            {
                // Before the start, the type and plan are replaced whole.
                case FormatEditScope.Full:
                    (t.TournamentType, t.Plan) = (tournamentType, normalized);
                    return null;
                case FormatEditScope.StagesAhead:
                    // Counts the distinct stages already drawn; that many leading stages of the
                    // new format must match the current ones, by index, in stage, group size and
                    // rounds.
                    int drawn = t.Matches.Select(m => SchemaCalculator.StageOf(m.Bracket)).Distinct().Count();
                    var current = t.Schema!.Stages;
                    if (tournamentType != t.TournamentType || normalized.Stages.Count < drawn || Enumerable.Range(0, drawn).Any(i =>
                            normalized.Stages[i].Stage != current[i].Stage || normalized.Stages[i].GroupSize != current[i].GroupSize
                            || normalized.Stages[i].Rounds != current[i].Rounds))
                        return TournamentServiceError.FormatLockedByPlay;
                    // Drawn stages keep their current sets to win. With groups drawn and current
                    // stages [Groups of 4, Playoff], the new format [Groups of 4, FinalGroup] is
                    // accepted, while [Groups of 5, Playoff] is refused.
                    for (int i = 0; i < drawn; i++) normalized.Stages[i].SetsToWin = current[i].SetsToWin;
                    t.Schema = normalized;
                    return null;
                default:
                    // Any other scope refuses the change.
                    return TournamentServiceError.FormatLockedByPlay;
            }
        }, TournamentChange.Settings, cancellationToken);
        return (t, error, error == TournamentServiceError.FormatNotAllowed ? fields : null);
    }

    /// <summary>The given stages and settings that the type cannot play, e.g. "stages[1].stage".</summary>
    private static List<string> InapplicableFields(TournamentType type, TournamentSchema? schema)
    {
        var fields = new List<string>();
        var stages = schema?.Stages ?? [];
        // The stage each type must start with; types not listed start with groups.
        var first = type switch
        {
            TournamentType.Swiss => TournamentStage.Swiss,
            TournamentType.SingleElimination => TournamentStage.Playoff,
            _ => TournamentStage.Groups,
        };
        // More than two stages flags the whole list, but each stage is still checked.
        if (stages.Count > 2) fields.Add("stages");
        for (int i = 0; i < stages.Count; i++)
        {
            var s = stages[i];
            // The first stage must be the type's own. A later stage must be Playoff or FinalGroup,
            // and a single-elimination type allows none. Swiss with [Swiss, Playoff] passes;
            // [Groups] for Swiss gives stages[0].stage.
            bool fits = i == 0 ? s.Stage == first : first != TournamentStage.Playoff && s.Stage is TournamentStage.Playoff or TournamentStage.FinalGroup;
            if (!fits) fields.Add($"stages[{i}].stage");
            // Rounds belong only to Swiss stages, and group size only to group or Swiss stages.
            if (s.Rounds is not null && s.Stage != TournamentStage.Swiss) fields.Add($"stages[{i}].rounds");
            if (s.GroupSize is not null && s.Stage is not (TournamentStage.Groups or TournamentStage.Swiss)) fields.Add($"stages[{i}].groupSize");
            // An unset sets-to-win is allowed; a given value must be 1 to 5.
            if (s.SetsToWin is < 1 or > 5) fields.Add($"stages[{i}].setsToWin");
        }
        return fields;
    }
}
