using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>Tables booked by a player at a venue for a time range.</summary>
public class VenueBooking
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public VenueModel? Venue { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int Quantity { get; set; }
    public VenueBookingStatus Status { get; set; }
    /// <summary>The price: held in the wallet while the booking is open, charged when it is completed.</summary>
    public decimal Amount { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>One line of a player's wallet at a venue.</summary>
public class VenueWalletEntryModel
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public int PlayerId { get; set; }
    public VenueWalletEntryKind Kind { get; set; }
    public decimal Amount { get; set; }
    public string Note { get; set; } = string.Empty;
    /// <summary>The top-up's request id, or the booking charged; one per venue.</summary>
    public string RefId { get; set; } = string.Empty;
    /// <summary>The manager who made a top-up.</summary>
    public int? AuthorId { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>A range in which a venue is closed to bookings.</summary>
public class VenueBlockModel
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int CreatedById { get; set; }
    /// <summary>The closure posted on the venue's board with the block, if any.</summary>
    public int? AnnouncementId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class VenueBookingConfiguration : IEntityTypeConfiguration<VenueBooking>, IEntityTypeConfiguration<VenueWalletEntryModel>,
    IEntityTypeConfiguration<VenueBlockModel>
{
    public void Configure(EntityTypeBuilder<VenueBooking> booking)
    {
        booking.ToTable("VenueBookings");
        booking.HasOne(b => b.Venue).WithMany().HasForeignKey(b => b.VenueId);
        booking.HasOne(b => b.Player).WithMany().HasForeignKey(b => b.PlayerId);
        booking.Property(b => b.Amount).HasPrecision(12, 2);
        booking.HasIndex(b => new { b.VenueId, b.From });
    }

    public void Configure(EntityTypeBuilder<VenueWalletEntryModel> entry)
    {
        entry.ToTable("VenueWalletEntries");
        entry.HasOne<VenueModel>().WithMany().HasForeignKey(e => e.VenueId);
        entry.HasOne<PlayerModel>().WithMany().HasForeignKey(e => e.PlayerId);
        entry.Property(e => e.Amount).HasPrecision(12, 2);
        entry.Property(e => e.Note).HasMaxLength(255);
        entry.Property(e => e.RefId).HasMaxLength(64);
        entry.HasIndex(e => new { e.VenueId, e.RefId }).IsUnique();
        entry.HasIndex(e => new { e.VenueId, e.PlayerId });
    }

    public void Configure(EntityTypeBuilder<VenueBlockModel> block)
    {
        block.ToTable("VenueBlocks");
        block.HasOne<VenueModel>().WithMany().HasForeignKey(b => b.VenueId);
        block.HasOne<VenueAnnouncementModel>().WithMany().HasForeignKey(b => b.AnnouncementId).OnDelete(DeleteBehavior.SetNull);
        block.Property(b => b.Reason).HasMaxLength(255);
        block.HasIndex(b => new { b.VenueId, b.From });
    }
}
