using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALDENO.DataProviders.Models;

/// <summary>A single-use code that the web login page hands to /connect/login-callback in place of the player id.</summary>
public class LoginCodeModel
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public int PlayerId { get; set; }
    public DateTime Expires { get; set; }
    public DateTime? UsedAt { get; set; }
}

public class LoginCodeConfiguration : IEntityTypeConfiguration<LoginCodeModel>
{
    public void Configure(EntityTypeBuilder<LoginCodeModel> builder)
    {
        builder.ToTable("LoginCodes");
        builder.Property(c => c.Code).HasMaxLength(128);
        builder.HasIndex(c => c.Code).IsUnique();
    }
}
