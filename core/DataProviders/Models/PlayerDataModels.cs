/*
 * Entities and mappings for a player's push device tokens and for links to other rating systems,
 * each tied to the player by PlayerId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>A Firebase Cloud Messaging device token of a player.</summary>
public class FcmTokenModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string Token { get; set; } = string.Empty;
}

/// <summary>A link to the player's profile in another rating system.</summary>
public class PlayerOtherRatingModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public OtherRatingSystem System { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public class FcmTokenConfiguration : IEntityTypeConfiguration<FcmTokenModel>
{
    public void Configure(EntityTypeBuilder<FcmTokenModel> token)
    {
        token.ToTable("FcmTokens");
        token.HasOne<PlayerModel>().WithMany().HasForeignKey(t => t.PlayerId);
        token.Property(t => t.Token).HasMaxLength(255);
        // Unique on player and token together: the same token cannot be stored twice for one
        // player, but two players may hold the same token value.
        token.HasIndex(t => new { t.PlayerId, t.Token }).IsUnique();
    }
}

public class PlayerOtherRatingConfiguration : IEntityTypeConfiguration<PlayerOtherRatingModel>
{
    public void Configure(EntityTypeBuilder<PlayerOtherRatingModel> rating)
    {
        rating.ToTable("PlayerOtherRatings");
        // Maps PlayerModel.OtherRatings to these rows through PlayerId.
        rating.HasOne<PlayerModel>().WithMany(p => p.OtherRatings).HasForeignKey(r => r.PlayerId);
    }
}
