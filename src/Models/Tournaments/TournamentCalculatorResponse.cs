using ALDENO.Tournaments;

namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// One stage/round's share of the estimate: its name, short note, and match/set
/// counts.
/// </summary>
public class CalcStageResponse
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Note { get; set; }

    public int Matches { get; set; }
    public int Sets { get; set; }

    /// <summary>Per-stage round count.</summary>
    public int Rounds { get; set; }

    /// <summary>Tables this stage spreads over.</summary>
    public int TablesUsed { get; set; }

    public int DurationMinutes { get; set; }

    internal static CalcStageResponse From(StageEstimate s) => new()
    {
        Key = s.Key,
        Label = s.Label,
        Note = s.Note,
        Matches = s.Matches,
        Sets = s.Sets,
        Rounds = s.Rounds,
        TablesUsed = s.TablesUsed,
        DurationMinutes = s.DurationMinutes,
    };
}

/// <summary>
/// A calculator anomaly: tone badge + code + arg list. The FE maps this to its
/// own text; the backend stays language-agnostic.
/// </summary>
public class CalcWarningResponse
{
    public string Tone { get; set; } = "info";
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Arguments are stringified; null arguments become empty strings so positions are kept.
    /// </summary>
    public List<string> Args { get; set; } = new();

    internal static CalcWarningResponse From(CalcWarning w) => new()
    {
        Tone = w.Tone,
        Code = w.Code.ToString(),
        Args = w.Args.Select(a => a?.ToString() ?? string.Empty).ToList(),
    };
}

/// <summary>
/// The calculator result: estimated duration, match count, recommended tables,
/// per-stage breakdown, warnings and a summary line.
/// </summary>
public class TournamentCalculatorResponse
{
    /// <summary>Estimated duration in whole minutes.</summary>
    public int TotalDurationMinutes { get; set; }

    /// <summary>Total match count across the whole tournament.</summary>
    public int MatchCount { get; set; }

    /// <summary>Recommended table count.</summary>
    public int? RecommendedTablesCount { get; set; }

    public int AverageWaitMinutes { get; set; }

    /// <summary>Fewest matches a single player plays.</summary>
    public int PerPlayerMin { get; set; }

    /// <summary>Most matches a single player plays.</summary>
    public int PerPlayerMax { get; set; }

    /// <summary>Estimated finish time; null when it cannot be computed.</summary>
    public DateTime? FinishTime { get; set; }

    /// <summary>The table-count reference point for the same format.</summary>
    public int CapMaxTables { get; set; }

    /// <summary>
    /// One <see cref="CalcStageResponse"/> per stage/round, in play order.
    /// </summary>
    public List<CalcStageResponse> Stages { get; set; } = new();

    /// <summary>Anomalies for the form's position/tone/text.</summary>
    public List<CalcWarningResponse> Warnings { get; set; } = new();

    /// <summary>Summary line of the supplied format (total matches/time).</summary>
    public string SchemaSummary { get; set; } = string.Empty;

    /// <summary>
    /// The plain estimate fills only the four shared totals; stages, warnings, per-player counts
    /// and FinishTime stay at their defaults.
    /// </summary>
    public static TournamentCalculatorResponse From(TournamentEstimate e) => new()
    {
        MatchCount = e.MatchCount,
        TotalDurationMinutes = e.TotalDurationMinutes,
        AverageWaitMinutes = e.AverageWaitMinutes,
        RecommendedTablesCount = e.RecommendedTablesCount,
    };

    public static TournamentCalculatorResponse From(SchemaEstimate e) => new()
    {
        MatchCount = e.MatchCount,
        TotalDurationMinutes = e.TotalDurationMinutes,
        AverageWaitMinutes = e.AverageWaitMinutes,
        RecommendedTablesCount = e.RecommendedTablesCount,
        PerPlayerMin = e.PerPlayerMin,
        PerPlayerMax = e.PerPlayerMax,
        FinishTime = e.FinishTime,
        CapMaxTables = e.CapMaxTables,
        Stages = e.Stages.Select(CalcStageResponse.From).ToList(),
        Warnings = e.Warnings.Select(CalcWarningResponse.From).ToList(),
        SchemaSummary = e.SchemaSummary,
    };
}
