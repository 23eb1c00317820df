using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NetTopologySuite.Geometries;

namespace ALDENO.DataProviders.Models;

/// <summary>A private message from one player to another.</summary>
public class PrivateMessagesModel
{
    public int Id { get; set; }
    public int SenderId { get; set; }
    public PlayerModel Sender { get; set; } = null!;
    public int RecipientId { get; set; }
    public PlayerModel Recipient { get; set; } = null!;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
    /// <summary>Where the sender was when writing; null when not sent along.</summary>
    public Point? Location { get; set; }
    /// <summary>The newest message of its conversation; set when read, not stored.</summary>
    public bool IsLastMessage { get; set; }
}

/// <summary>A message of the geo chat, written at a position and read around it.</summary>
public class GeoChatMessageModel
{
    public int Id { get; set; }
    public int SenderId { get; set; }
    public PlayerModel Sender { get; set; } = null!;
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
    public Point Position { get; set; } = null!;
    /// <summary>Set when a moderator removed the message.</summary>
    public DateTime? DeletedAt { get; set; }
    /// <summary>Open reports on the message and the distinct players who filed them; from this many reporters on
    /// (ReportsAutoHideReporters) the message is hidden from other readers.</summary>
    public int OpenReports { get; set; }
    public int OpenReporters { get; set; }
    /// <summary>Some reader other than the author has marked the message read.</summary>
    public bool IsSeen { get; set; }
    public List<GeoChatMentionModel> Mentions { get; set; } = [];
}

/// <summary>A player mentioned in a geo chat message by an @[id:Name] token.</summary>
public class GeoChatMentionModel
{
    public int Id { get; set; }
    public int MessageId { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel Player { get; set; } = null!;
}

/// <summary>A player's geo chat reading: the radius read from and the last message read.</summary>
public class GeoChatReaderModel
{
    public int PlayerId { get; set; }
    public int RadiusKm { get; set; }
    public int LastReadMessageId { get; set; }
}

public class MessageModelsConfiguration : IEntityTypeConfiguration<PrivateMessagesModel>, IEntityTypeConfiguration<GeoChatMessageModel>,
    IEntityTypeConfiguration<GeoChatMentionModel>, IEntityTypeConfiguration<GeoChatReaderModel>
{
    public void Configure(EntityTypeBuilder<PrivateMessagesModel> message)
    {
        message.ToTable("PrivateMessages");
        message.Ignore(m => m.IsLastMessage);
        message.HasOne(m => m.Sender).WithMany().HasForeignKey(m => m.SenderId).OnDelete(DeleteBehavior.Cascade);
        message.HasOne(m => m.Recipient).WithMany().HasForeignKey(m => m.RecipientId).OnDelete(DeleteBehavior.Cascade);
        message.HasIndex(m => new { m.RecipientId, m.IsRead });
    }

    public void Configure(EntityTypeBuilder<GeoChatMessageModel> message)
    {
        message.ToTable("GeoChatMessages");
        message.HasOne(m => m.Sender).WithMany().HasForeignKey(m => m.SenderId).OnDelete(DeleteBehavior.Cascade);
        message.HasMany(m => m.Mentions).WithOne().HasForeignKey(m => m.MessageId).OnDelete(DeleteBehavior.Cascade);
        message.HasIndex(m => new { m.SenderId, m.SentAt });
        message.HasIndex(m => m.SentAt);
    }

    public void Configure(EntityTypeBuilder<GeoChatMentionModel> mention)
    {
        mention.ToTable("GeoChatMentions");
        mention.HasOne(m => m.Player).WithMany().HasForeignKey(m => m.PlayerId).OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<GeoChatReaderModel> reader)
    {
        reader.ToTable("GeoChatReaders");
        reader.HasKey(r => r.PlayerId);
        reader.HasOne<PlayerModel>().WithOne().HasForeignKey<GeoChatReaderModel>(r => r.PlayerId).OnDelete(DeleteBehavior.Cascade);
    }
}
