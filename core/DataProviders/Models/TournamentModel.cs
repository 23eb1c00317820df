using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

// Stand-in until issue 10 (tournaments) brings the tournament model: the columns the venue's tournament list reads.

/// <summary>A tournament, held at a venue or elsewhere.</summary>
public class TournamentModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TournamentStatus Status { get; set; }
    public TournamentType? TournamentType { get; set; }
    public int OrganizerId { get; set; }
    public PlayerModel? Organizer { get; set; }
    public int? VenueId { get; set; }
    public VenueModel? Venue { get; set; }
    public string? Place { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime CreatedAt { get; set; }

    [NotMapped]
    public double? DistanceMeters { get; set; }
}

public class TournamentModelConfiguration : IEntityTypeConfiguration<TournamentModel>
{
    public void Configure(EntityTypeBuilder<TournamentModel> tournament)
    {
        tournament.ToTable("Tournaments");
        tournament.HasOne(t => t.Organizer).WithMany().HasForeignKey(t => t.OrganizerId);
        tournament.HasOne(t => t.Venue).WithMany().HasForeignKey(t => t.VenueId);
    }
}
