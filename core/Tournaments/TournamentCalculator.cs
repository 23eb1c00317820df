using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>The totals of an estimate.</summary>
public class TournamentEstimate
{
    public int MatchCount { get; set; }
    public int TotalDurationMinutes { get; set; }
    public int AverageWaitMinutes { get; set; }
    public int? RecommendedTablesCount { get; set; }
}

/// <summary>An estimate of a format: totals, per-player match counts, stages in play order and warnings.</summary>
public class SchemaEstimate : TournamentEstimate
{
    public int PerPlayerMin { get; set; }
    public int PerPlayerMax { get; set; }
    /// <summary>Start plus the duration; null without a start time.</summary>
    public DateTime? FinishTime { get; set; }
    /// <summary>Most tables the format can use at once.</summary>
    public int CapMaxTables { get; set; }
    public List<StageEstimate> Stages { get; set; } = new();
    public List<CalcWarning> Warnings { get; set; } = new();
    public string SchemaSummary { get; set; } = string.Empty;
}

public class StageEstimate
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Note { get; set; }
    public int Matches { get; set; }
    public int Sets { get; set; }
    public int Rounds { get; set; }
    public int TablesUsed { get; set; }
    public int DurationMinutes { get; set; }
}

public enum CalcWarningCode
{
    /// <summary>More tables than the format can use at once (args: usable tables).</summary>
    TablesIdle,
    /// <summary>Groups of fewer than three players (args: group size).</summary>
    SmallGroups,
}

/// <summary>A language-free note on the estimate; the client writes the text.</summary>
public record CalcWarning(string Tone, CalcWarningCode Code, IReadOnlyList<object?> Args);

public interface ITournamentCalculator
{
    /// <summary>The estimate of a format; the durations come from the sets of its stages (the target is cosmetic).</summary>
    SchemaEstimate EstimateBySchema(int participantCount, int tablesCount, int targetDurationMinutes, TournamentSchema schema, DateTime? startTime = null);
}

/// <summary>Counts each stage's matches and rounds; a match lasts 10 minutes per set it is expected to take (1.5 per set to win).</summary>
public class TournamentCalculator : ITournamentCalculator
{
    public const int MinutesPerSet = 10;

    public SchemaEstimate EstimateBySchema(int participantCount, int tablesCount, int targetDurationMinutes, TournamentSchema schema, DateTime? startTime = null)
    {
        // Without stages the schema is a swiss of its layout.
        if (schema.Stages.Count == 0) schema = SchemaCalculator.Normalize(TournamentType.Swiss, schema, 3);
        int n = Math.Max(participantCount, 2), tables = Math.Max(tablesCount, 1);
        var estimate = new SchemaEstimate { CapMaxTables = n / 2 };
        int players = n, perMin = 0, perMax = 0, firstParallel = 0;
        foreach (var stage in schema.Stages)
        {
            int groups = stage.Stage is TournamentStage.Groups or TournamentStage.Swiss && stage.GroupSize is int g && g >= 2 && g < players ? (players + g - 1) / g : 1;
            int size = (players + groups - 1) / groups, smallest = players / groups;
            (int matches, int rounds, int min, int max) = stage.Stage switch
            {
                TournamentStage.Swiss => (groups * (size / 2) * Rounds(stage, size), Rounds(stage, size), Rounds(stage, size), Rounds(stage, size)),
                TournamentStage.Playoff => (players - 1 + (stage.ThirdPlace && players >= 4 ? 1 : 0), (int)Math.Ceiling(Math.Log2(players)), 1,
                    (int)Math.Ceiling(Math.Log2(players))),
                _ => (groups * size * (size - 1) / 2, size % 2 == 0 ? size - 1 : size, smallest - 1, size - 1),
            };
            int parallel = Math.Max(1, players / 2), used = Math.Min(tables, parallel);
            int sets = (int)Math.Round(matches * (stage.SetsToWin ?? 2) * 1.5);
            int minutes = (int)Math.Max(Math.Ceiling(sets * MinutesPerSet / (double)used), rounds * (stage.SetsToWin ?? 2) * 1.5 * MinutesPerSet);
            estimate.Stages.Add(new StageEstimate
            {
                Key = stage.Stage.ToString(), Label = stage.Stage.ToString(), Note = groups > 1 ? $"{groups}x{size}" : null,
                Matches = matches, Sets = sets, Rounds = rounds, TablesUsed = used, DurationMinutes = minutes,
            });
            if (groups > 1 && smallest < 3) estimate.Warnings.Add(new CalcWarning("warning", CalcWarningCode.SmallGroups, [smallest]));
            if (firstParallel == 0) firstParallel = parallel;
            (perMin, perMax) = (perMin + min, perMax + max);
            players = Math.Min(players, groups * (stage.Advance ?? (groups > 1 ? 2 : 4)));
        }
        estimate.MatchCount = estimate.Stages.Sum(s => s.Matches);
        estimate.TotalDurationMinutes = estimate.Stages.Sum(s => s.DurationMinutes);
        estimate.RecommendedTablesCount = firstParallel;
        estimate.PerPlayerMin = perMin;
        estimate.PerPlayerMax = perMax;
        estimate.AverageWaitMinutes = perMax == 0 ? 0 : Math.Max(0, estimate.TotalDurationMinutes / perMax - 3 * MinutesPerSet);
        estimate.FinishTime = startTime?.AddMinutes(estimate.TotalDurationMinutes);
        if (tables > estimate.CapMaxTables) estimate.Warnings.Add(new CalcWarning("info", CalcWarningCode.TablesIdle, [estimate.CapMaxTables]));
        estimate.SchemaSummary = $"{estimate.MatchCount} matches, {estimate.TotalDurationMinutes / 60}h {estimate.TotalDurationMinutes % 60:00}m";
        return estimate;
    }

    private static int Rounds(SchemaStage stage, int players) => Schedulers.TournamentScheduler.SwissRounds(stage, players);
}
