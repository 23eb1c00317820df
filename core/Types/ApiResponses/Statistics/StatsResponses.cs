namespace ALDENO.Types.ApiResponses.Statistics;

/// <summary>The months a statistic looks back over, this month included; All is the whole history.</summary>
public enum StatsRange
{
    All = 0,
    Month = 1,
    Quarter = 3,
    HalfYear = 6,
    Year = 12,
}

public static class StatsRangeExtensions
{
    /// <summary>The range of that name (or number of months); a missing or unknown one is a year.</summary>
    public static StatsRange ParseRange(this string? range) =>
        Enum.TryParse<StatsRange>(range, true, out var parsed) && Enum.IsDefined(parsed) ? parsed : StatsRange.Year;
}

/// <summary>Registrations per month of the range, oldest month first.</summary>
public class RegistrationStatsResponse
{
    public StatsRange Range { get; set; }
    public DateTime CalculatedAt { get; set; }
    public int Total { get; set; }
    public IReadOnlyList<MonthCount> Months { get; set; } = [];
}

/// <summary>A month ("yyyy-MM") and its count.</summary>
public record MonthCount(string Month, int Count);

/// <summary>Countries by the players that played confirmed games in the range, most first; an unknown country has no code.</summary>
public class CountryStatsResponse
{
    public StatsRange Range { get; set; }
    public DateTime CalculatedAt { get; set; }
    public int Total { get; set; }
    public IReadOnlyList<CountryCount> Countries { get; set; } = [];
}

public record CountryCount(string? CountryCode, int Players);
