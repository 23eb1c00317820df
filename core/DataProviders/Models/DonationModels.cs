using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.DataProviders.Models;

/// <summary>A donation an admin entered; a deleted one keeps its row with who deleted it and when.</summary>
public class DonationModel
{
    public int Id { get; set; }
    public decimal Amount { get; set; }
    public DateTime ReceivedAt { get; set; }
    public int CreatedById { get; set; }
    public PlayerModel? CreatedBy { get; set; }
    public DateTime? DeletedAt { get; set; }
    public int? DeletedById { get; set; }
}

/// <summary>A month whose expenses are fixed rather than taken from the configured monthly figure.</summary>
public class DonationFixedMonthModel
{
    public int Year { get; set; }
    public int Month { get; set; }
    public decimal Expenses { get; set; }
}

/// <summary>One view of the donation page or one click on a method.</summary>
public class DonationPageEventModel
{
    public long Id { get; set; }
    public DonationPageEvent Type { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>The page events of one day.</summary>
public class DonationPageStat
{
    public DateTime Date { get; set; }
    public int Views { get; set; }
    public int Clicks { get; set; }
}

/// <summary>The donations of one month.</summary>
public class DonationMonthTotal
{
    public int Year { get; set; }
    public int Month { get; set; }
    public decimal Amount { get; set; }
}

public class DonationConfiguration : IEntityTypeConfiguration<DonationModel>, IEntityTypeConfiguration<DonationFixedMonthModel>,
    IEntityTypeConfiguration<DonationPageEventModel>
{
    public void Configure(EntityTypeBuilder<DonationModel> donation)
    {
        donation.ToTable("Donations");
        donation.Property(d => d.Amount).HasPrecision(7, 2);
        donation.HasOne(d => d.CreatedBy).WithMany().HasForeignKey(d => d.CreatedById);
        donation.HasIndex(d => d.ReceivedAt);
    }

    public void Configure(EntityTypeBuilder<DonationFixedMonthModel> month)
    {
        month.ToTable("DonationFixedMonths");
        month.HasKey(m => new { m.Year, m.Month });
        month.Property(m => m.Expenses).HasPrecision(10, 2);
    }

    public void Configure(EntityTypeBuilder<DonationPageEventModel> pageEvent)
    {
        pageEvent.ToTable("DonationPageEvents");
        pageEvent.HasIndex(e => e.CreatedAt);
    }
}
