using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.Types.ApiResponses.Statistics;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// One figure of the statistics snapshot: for a range and a kind, a key (a month or a country) with its count; the row with no
/// key holds the kind's total.
/// </summary>
public class StatsSnapshotModel
{
    public const string Registrations = "registrations";
    public const string Countries = "countries";

    public int Id { get; set; }
    public DateTime CalculatedAt { get; set; }
    public StatsRange Range { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? Key { get; set; }
    public int Count { get; set; }
}

public class StatsSnapshotModelConfiguration : IEntityTypeConfiguration<StatsSnapshotModel>
{
    public void Configure(EntityTypeBuilder<StatsSnapshotModel> snapshot)
    {
        snapshot.ToTable("StatsSnapshots");
        snapshot.Property(s => s.Kind).HasMaxLength(16);
        snapshot.Property(s => s.Key).HasMaxLength(16);
        snapshot.HasIndex(s => new { s.Range, s.Kind });
    }
}
