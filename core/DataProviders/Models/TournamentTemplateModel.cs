/*
 * Stores saved tournament plans, each with a name, a scope, an optional venue, an author and usage
 * figures, and maps them to the TournamentTemplates table. The plan itself lives in one JSON text
 * column, written with web naming and enum names.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.Tournaments.Templates;

namespace ALDENO.DataProviders.Models;

/// <summary>A saved tournament plan of its author, or of a club (a venue) for its keepers.</summary>
public class TournamentTemplateModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TournamentTemplateScope Scope { get; set; }
    public int? VenueId { get; set; }
    public VenueModel? Venue { get; set; }
    public int AuthorId { get; set; }
    public PlayerModel? Author { get; set; }
    public TournamentTemplateKind Kind { get; set; }
    public TournamentTemplateData Data { get; set; } = new();
    public int Uses { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
}

public class TournamentTemplateModelConfiguration : IEntityTypeConfiguration<TournamentTemplateModel>
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public void Configure(EntityTypeBuilder<TournamentTemplateModel> t)
    {
        t.ToTable("TournamentTemplates");
        t.Property(x => x.Name).HasMaxLength(100);
        // A stored null reads back as a new, empty TournamentTemplateData, so Data is never null
        // after loading. The comparer matches values by their JSON text and snapshots them by a
        // round trip, so edits made inside a loaded plan are detected on save.
        t.Property(x => x.Data).HasColumnType("text")
            .HasConversion(d => JsonSerializer.Serialize(d, Json), s => JsonSerializer.Deserialize<TournamentTemplateData>(s, Json) ?? new())
            .Metadata.SetValueComparer(new ValueComparer<TournamentTemplateData>((a, b) => JsonSerializer.Serialize(a, Json) == JsonSerializer.Serialize(b, Json),
                d => JsonSerializer.Serialize(d, Json).GetHashCode(), d => JsonSerializer.Deserialize<TournamentTemplateData>(JsonSerializer.Serialize(d, Json), Json)!));
        t.HasOne(x => x.Venue).WithMany().HasForeignKey(x => x.VenueId);
        t.HasOne(x => x.Author).WithMany().HasForeignKey(x => x.AuthorId);
        // Fits listing the templates of one author.
        t.HasIndex(x => x.AuthorId);
    }
}
