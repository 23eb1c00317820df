/*
 * Holds the database records for player safety: blocks between players, reports with frozen copies
 * of messages, moderators' decisions, the chat bans those decisions set, and each moderator's
 * settings, along with their Entity Framework Core mapping. A report stays open until its
 * DecisionId is filled in. A ban points at the decision that created it. InForce picks out the
 * bans still active at a given moment. Message copies are written as JSON into text columns of the
 * report row, not kept in a table of their own, so they stay independent of the message rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

/// <summary>A player on another's block list.</summary>
public class PlayerBlockModel
{
    public int Id { get; set; }
    /// <summary>
    /// The blocking player is mapped with no navigation, only as a cascading foreign key, so
    /// deleting that player deletes the row.
    /// </summary>
    public int BlockerId { get; set; }
    public int BlockedId { get; set; }
    public PlayerModel Blocked { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}

/// <summary>A copy of a message, kept with a report as it was when reported.</summary>
public class MessageSnapshot
{
    public int Id { get; set; }
    public int SenderId { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTime SentAt { get; set; }
}

/// <summary>A report on a player or one of their messages; open until a decision closes it.</summary>
public class ReportModel
{
    public int Id { get; set; }
    public int ReporterId { get; set; }
    public PlayerModel Reporter { get; set; } = null!;
    public int TargetPlayerId { get; set; }
    public ReportContext Context { get; set; }
    public int? MessageId { get; set; }
    /// <summary>
    /// Stored as JSON text in the report row through the converter set in the configuration below.
    /// </summary>
    public MessageSnapshot? MessageSnapshot { get; set; }
    /// <summary>The target's messages just before the reported one in the same chat, oldest first.</summary>
    public List<MessageSnapshot>? AttachedMessages { get; set; }
    public ReportReason Reason { get; set; }
    public string? Comment { get; set; }
    public bool AlsoBlocked { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>The decision that closed the report; null while open.</summary>
    public int? DecisionId { get; set; }
}

/// <summary>A moderator's ruling on a player.</summary>
public class ModerationDecisionModel
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public int ModeratorId { get; set; }
    public PlayerModel? Moderator { get; set; }
    public int TargetId { get; set; }
    public PlayerModel? Target { get; set; }
    public ModerationAction Action { get; set; }
    public ReportReason? Reason { get; set; }
    public string? Comment { get; set; }
    public DateTime? Until { get; set; }
    public ModerationPurge Purge { get; set; }
    public int? MessageId { get; set; }
    public DecisionSource Source { get; set; }
    public int DeletedMessages { get; set; }
    public DateTime? RevertedAt { get; set; }
    public int? RevertedById { get; set; }
}

/// <summary>A chat ban, set by a decision; in force until Until (never when null) or until lifted.</summary>
public class PlayerBanModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel Player { get; set; } = null!;
    public BanScope Scope { get; set; }
    public ReportReason Reason { get; set; }
    public string? Comment { get; set; }
    public DateTime? Until { get; set; }
    public DateTime CreatedAt { get; set; }
    public int CreatedById { get; set; }
    public PlayerModel CreatedBy { get; set; } = null!;
    public int DecisionId { get; set; }
    public ModerationDecisionModel Decision { get; set; } = null!;
    public DateTime? LiftedAt { get; set; }
}

/// <summary>A moderator's own settings.</summary>
public class ModeratorSettingsModel
{
    public int PlayerId { get; set; }
    /// <summary>New reports are sent to the moderator's Telegram.</summary>
    public bool TelegramNotify { get; set; }
}

public class SafetyModelsConfiguration : IEntityTypeConfiguration<PlayerBlockModel>, IEntityTypeConfiguration<ReportModel>,
    IEntityTypeConfiguration<ModerationDecisionModel>, IEntityTypeConfiguration<PlayerBanModel>, IEntityTypeConfiguration<ModeratorSettingsModel>
{
    /// <summary>
    /// A blocker–blocked pair may exist only once: the unique index makes a second block of the
    /// same player fail on save. Deleting either player removes the block.
    /// </summary>
    public void Configure(EntityTypeBuilder<PlayerBlockModel> block)
    {
        block.ToTable("PlayerBlocks");
        block.HasIndex(b => new { b.BlockerId, b.BlockedId }).IsUnique();
        block.HasOne<PlayerModel>().WithMany().HasForeignKey(b => b.BlockerId).OnDelete(DeleteBehavior.Cascade);
        block.HasOne(b => b.Blocked).WithMany().HasForeignKey(b => b.BlockedId).OnDelete(DeleteBehavior.Cascade);
    }

    public void Configure(EntityTypeBuilder<ReportModel> report)
    {
        report.ToTable("Reports");
        // The reporter and the target are both cascading keys, so deleting either player also
        // deletes the report.
        report.HasOne(r => r.Reporter).WithMany().HasForeignKey(r => r.ReporterId).OnDelete(DeleteBehavior.Cascade);
        report.HasOne<PlayerModel>().WithMany().HasForeignKey(r => r.TargetPlayerId).OnDelete(DeleteBehavior.Cascade);
        report.Property(r => r.Comment).HasMaxLength(1000);
        // The snapshot and the attached messages are stored as JSON text with the serializer's
        // default options. Each is paired with a JSON-based comparer, so change tracking notices
        // edits made inside the objects as well as replacements.
        report.Property(r => r.MessageSnapshot).HasConversion(Json<MessageSnapshot?>(), Comparer<MessageSnapshot?>()).HasColumnType("text");
        report.Property(r => r.AttachedMessages).HasConversion(Json<List<MessageSnapshot>?>(), Comparer<List<MessageSnapshot>?>()).HasColumnType("text");
        // Fits looking up a target's reports by decision, including the open ones whose DecisionId
        // is null.
        report.HasIndex(r => new { r.TargetPlayerId, r.DecisionId });
    }

    public void Configure(EntityTypeBuilder<ModerationDecisionModel> decision)
    {
        decision.ToTable("ModerationDecisions");
        // Moderator and target both cascade, so a decision goes when either player is deleted. The
        // bans pointing at it then cascade from it in turn.
        decision.HasOne(d => d.Moderator).WithMany().HasForeignKey(d => d.ModeratorId).OnDelete(DeleteBehavior.Cascade);
        decision.HasOne(d => d.Target).WithMany().HasForeignKey(d => d.TargetId).OnDelete(DeleteBehavior.Cascade);
        decision.Property(d => d.Comment).HasMaxLength(1000);
    }

    public void Configure(EntityTypeBuilder<PlayerBanModel> ban)
    {
        ban.ToTable("PlayerBans");
        ban.HasOne(b => b.Player).WithMany().HasForeignKey(b => b.PlayerId).OnDelete(DeleteBehavior.Cascade);
        ban.HasOne(b => b.CreatedBy).WithMany().HasForeignKey(b => b.CreatedById).OnDelete(DeleteBehavior.Cascade);
        ban.HasOne(b => b.Decision).WithMany().HasForeignKey(b => b.DecisionId).OnDelete(DeleteBehavior.Cascade);
        ban.Property(b => b.Comment).HasMaxLength(1000);
        // Leads with PlayerId and then LiftedAt, matching a per-player lookup combined with the
        // not-lifted test of InForce.
        ban.HasIndex(b => new { b.PlayerId, b.LiftedAt });
    }

    public void Configure(EntityTypeBuilder<ModeratorSettingsModel> settings)
    {
        settings.ToTable("ModeratorSettings");
        // The player id is both the key and the only link, so there is at most one settings row
        // per player, and it is removed with the player.
        settings.HasKey(s => s.PlayerId);
        settings.HasOne<PlayerModel>().WithOne().HasForeignKey<ModeratorSettingsModel>(s => s.PlayerId).OnDelete(DeleteBehavior.Cascade);
    }

    /// <summary>
    /// Converts a value to a JSON string with the serializer's default options when writing, and
    /// parses it back when reading.
    /// </summary>
    private static Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<T, string> Json<T>() =>
        new(v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null), s => JsonSerializer.Deserialize<T>(s, (JsonSerializerOptions?)null)!);

    /// <summary>
    /// Compares two values by their JSON text, hashes that text, and snapshots by serializing and
    /// parsing again, which gives a deep copy. For example, two lists holding equal snapshots in
    /// the same order compare equal, while the same snapshots in another order do not.
    /// </summary>
    private static ValueComparer<T> Comparer<T>() =>
        new((a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions?)null) == JsonSerializer.Serialize(b, (JsonSerializerOptions?)null),
            v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null).GetHashCode(),
            v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, (JsonSerializerOptions?)null), (JsonSerializerOptions?)null)!);
}

public static class PlayerBanQueries
{
    /// <summary>The bans neither lifted nor run out at now.</summary>
    public static IQueryable<PlayerBanModel> InForce(this IQueryable<PlayerBanModel> bans, DateTime now) =>
        bans.Where(b => b.LiftedAt == null && (b.Until == null || b.Until > now));
}
