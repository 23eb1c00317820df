/*
 * Entity classes and mappings for a player's e-mail data: the token behind preference links,
 * per-topic switches and address verification tokens. Each table refers to the player by PlayerId
 * with cascade delete, so removing a player removes these rows too.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>A player's durable token for the preference links of the notification mails; it is not used up.</summary>
public class EmailPreferencesTokenModel
{
    public int PlayerId { get; set; }
    public string Token { get; set; } = string.Empty;
}

/// <summary>A topic the player switched; topics without a row are on.</summary>
public class EmailTopicPreferenceModel
{
    public int PlayerId { get; set; }
    public NotificationTopic Topic { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>A token of an address verification mail.</summary>
public class EmailVerificationTokenModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public DateTime Expires { get; set; }
    public DateTime? UsedAt { get; set; }
}

public class EmailModelsConfiguration : IEntityTypeConfiguration<EmailPreferencesTokenModel>, IEntityTypeConfiguration<EmailTopicPreferenceModel>,
    IEntityTypeConfiguration<EmailVerificationTokenModel>
{
    public void Configure(EntityTypeBuilder<EmailPreferencesTokenModel> token)
    {
        token.ToTable("EmailPreferenceTokens");
        // PlayerId is the key, so a player has at most one preferences token; the one-to-one link
        // below uses it as well.
        token.HasKey(t => t.PlayerId);
        token.Property(t => t.Token).HasMaxLength(64);
        // The unique index lets the token from a link resolve to exactly one player.
        token.HasIndex(t => t.Token).IsUnique();
        token.HasOne<PlayerModel>().WithOne().HasForeignKey<EmailPreferencesTokenModel>(t => t.PlayerId).OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<EmailTopicPreferenceModel> topic)
    {
        topic.ToTable("EmailTopicPreferences");
        // Composite key: at most one row per player and topic, so switching a topic again must
        // update its row rather than insert another.
        topic.HasKey(t => new { t.PlayerId, t.Topic });
        topic.HasOne<PlayerModel>().WithMany().HasForeignKey(t => t.PlayerId).OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<EmailVerificationTokenModel> token)
    {
        token.ToTable("EmailVerificationTokens");
        // Verification tokens have their own Id, so a player may hold several, while the unique
        // index keeps each token value distinct.
        token.Property(t => t.Token).HasMaxLength(64);
        token.HasIndex(t => t.Token).IsUnique();
        token.HasOne<PlayerModel>().WithMany().HasForeignKey(t => t.PlayerId).OnDelete(DeleteBehavior.Cascade);
    }
}
