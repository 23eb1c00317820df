/*
 * Models table-tennis venues and what hangs off them: numbered tables, representatives with
 * permissions, ownership claims with moderators' notes, and board announcements, plus their
 * mapping to the database. A venue row carries its directory details, a location point, booking
 * settings and an optional chat link. Representatives, tables and announcements are child
 * collections keyed by VenueId. Claims are separate rows that record who resolved them and when,
 * and notes attach to a claim by ClaimId. A few venue properties are filled in memory only and are
 * never stored.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NetTopologySuite.Geometries;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>A place where table tennis is played: the directory entry, its owner and representatives, its tables.</summary>
public class VenueModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ShortName { get; set; }
    /// <summary>X is the longitude, Y the latitude.</summary>
    public Point? Location { get; set; }
    public string? Place { get; set; }
    public string? OpeningHours { get; set; }
    public string? Phone { get; set; }
    public string? Telegram { get; set; }
    public string? Site { get; set; }
    public string? Description { get; set; }
    public int? OwnerUserId { get; set; }
    public PlayerModel? OwnerUser { get; set; }
    /// <summary>
    /// Starts as an empty list, so it reads as empty when not loaded; the same holds for Tables and
    /// Announcements.
    /// </summary>
    public ICollection<VenueRepresentativeModel> Representatives { get; set; } = new List<VenueRepresentativeModel>();
    public int? CreatedByUserId { get; set; }
    public PlayerModel? CreatedByUser { get; set; }
    public bool IsVerified { get; set; }
    public string? ImportSource { get; set; }
    /// <summary>The map place the venue was registered from, if any.</summary>
    public MapProvider? SourceProvider { get; set; }
    public string? SourcePlaceId { get; set; }
    public string? SourceUrl { get; set; }
    public int TablesCount { get; set; }
    public decimal? PricePerHour { get; set; }
    /// <summary>Tables kept out of booking.</summary>
    public int ReservedRemainder { get; set; }
    public bool AutoConfirmBookings { get; set; }
    public BookingMode BookingMode { get; set; }
    public string? TimeZone { get; set; }
    public int? ChatId { get; set; }
    public ChatModel? Chat { get; set; }
    public int? ChatThreadId { get; set; }
    public bool ChatLinkPending { get; set; }
    public ICollection<VenueTableModel> Tables { get; set; } = new List<VenueTableModel>();
    public ICollection<VenueAnnouncementModel> Announcements { get; set; } = new List<VenueAnnouncementModel>();
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Metres from the point the venue was looked up from; not stored.</summary>
    [NotMapped]
    public double? DistanceMeters { get; set; }

    /// <summary>The role of the claim made together with the venue, set only on the venue just created with one.</summary>
    [NotMapped]
    public VenueClaimRole? ClaimRole { get; set; }

    /// <summary>The contact of that claim.</summary>
    [NotMapped]
    public string? ClaimContact { get; set; }
}

public class VenueTableModel
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public decimal? PricePerHour { get; set; }
}

/// <summary>A player who manages a venue for its owner.</summary>
public class VenueRepresentativeModel
{
    public int VenueId { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public VenueRepresentativePermissions Permissions { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>A player's claim to be a venue's owner or representative, and its resolution.</summary>
public class VenueClaimModel
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public VenueModel Venue { get; set; } = null!;
    public int UserId { get; set; }
    public PlayerModel User { get; set; } = null!;
    public VenueClaimRole Role { get; set; }
    public string? Contact { get; set; }
    public VenueClaimStatus Status { get; set; }
    public string? ReasonCode { get; set; }
    /// <summary>The message the claimant was sent with the decision.</summary>
    public string? UserMessage { get; set; }
    public int? ResolvedById { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>A moderator's note in a claim's thread.</summary>
public class VenueClaimNoteModel
{
    public int Id { get; set; }
    public int ClaimId { get; set; }
    public int AuthorId { get; set; }
    public PlayerModel? Author { get; set; }
    public string Text { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>An item on a venue's board.</summary>
public class VenueAnnouncementModel
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public VenueAnnouncementKind Kind { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Text { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public bool IsPinned { get; set; }
    public int? AuthorId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class VenueModelConfiguration : IEntityTypeConfiguration<VenueModel>
{
    public void Configure(EntityTypeBuilder<VenueModel> venue)
    {
        venue.ToTable("Venues");
        venue.Property(v => v.Name).HasMaxLength(255);
        venue.Property(v => v.ShortName).HasMaxLength(64);
        venue.Property(v => v.SourcePlaceId).HasMaxLength(255);
        venue.Property(v => v.TimeZone).HasMaxLength(64);
        // Precision 10 with scale 2 allows prices up to 99,999,999.99; the per-table price gets no
        // precision setting here.
        venue.Property(v => v.PricePerHour).HasPrecision(10, 2);
        venue.HasIndex(v => v.Name);
        // This index is not unique, so two venues can carry the same map source place.
        venue.HasIndex(v => new { v.SourceProvider, v.SourcePlaceId });
        // The owner and the creator are optional links to players.
        venue.HasOne(v => v.OwnerUser).WithMany().HasForeignKey(v => v.OwnerUserId);
        venue.HasOne(v => v.CreatedByUser).WithMany().HasForeignKey(v => v.CreatedByUserId);
        venue.HasOne(v => v.Chat).WithMany().HasForeignKey(v => v.ChatId);
        // Representatives, tables and announcements attach by VenueId, with no navigation back to
        // the venue.
        venue.HasMany(v => v.Representatives).WithOne().HasForeignKey(r => r.VenueId);
        venue.HasMany(v => v.Tables).WithOne().HasForeignKey(t => t.VenueId);
        venue.HasMany(v => v.Announcements).WithOne().HasForeignKey(a => a.VenueId);

    }
}

public class VenuePartsConfiguration : IEntityTypeConfiguration<VenueTableModel>, IEntityTypeConfiguration<VenueRepresentativeModel>,
    IEntityTypeConfiguration<VenueClaimModel>, IEntityTypeConfiguration<VenueClaimNoteModel>, IEntityTypeConfiguration<VenueAnnouncementModel>
{
    public void Configure(EntityTypeBuilder<VenueTableModel> table) => table.ToTable("VenueTables");

    public void Configure(EntityTypeBuilder<VenueRepresentativeModel> representative)
    {
        // There is no Id column: the key is the venue–player pair, so a player holds at most one
        // representative row per venue.
        representative.ToTable("VenueRepresentatives").HasKey(r => new { r.VenueId, r.PlayerId });
        representative.HasOne(r => r.Player).WithMany().HasForeignKey(r => r.PlayerId);
    }

    public void Configure(EntityTypeBuilder<VenueClaimModel> claim)
    {
        claim.ToTable("VenueClaims");
        claim.HasOne(c => c.Venue).WithMany().HasForeignKey(c => c.VenueId);
        claim.HasOne(c => c.User).WithMany().HasForeignKey(c => c.UserId);
        claim.Property(c => c.Contact).HasMaxLength(255);
        claim.Property(c => c.ReasonCode).HasMaxLength(32);
        // Fits listing claims by status, such as those not yet resolved.
        claim.HasIndex(c => c.Status);
    }

    public void Configure(EntityTypeBuilder<VenueClaimNoteModel> note)
    {
        note.ToTable("VenueClaimNotes");
        // A note has a foreign key to its claim but no navigation to it.
        note.HasOne<VenueClaimModel>().WithMany().HasForeignKey(n => n.ClaimId);
        note.HasOne(n => n.Author).WithMany().HasForeignKey(n => n.AuthorId);
    }

    /// <summary>
    /// Only the table name is set here; the link to the venue is configured on VenueModel.
    /// </summary>
    public void Configure(EntityTypeBuilder<VenueAnnouncementModel> announcement) => announcement.ToTable("VenueAnnouncements");
}
