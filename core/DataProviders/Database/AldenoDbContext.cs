/*
 * Maps the application's entities for EF Core. Conventions store every Point as text and tag every
 * DateTime that is read as UTC. The entity configurations of the assembly are applied, then the
 * player relations and several unique and lookup indexes are set here. Create builds a context
 * outside dependency injection, with the MySQL options of UseAldenoMySql.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Services;

namespace ALDENO.DataProviders.Database;

/// <summary>
/// The application's data. Points are kept as "longitude latitude" text, since no spatial provider is used; distances
/// are computed in code.
/// </summary>
public class AldenoDbContext(DbContextOptions<AldenoDbContext> options) : DbContext(options)
{
    public DbSet<PlayerModel> Players => Set<PlayerModel>();
    public DbSet<HandModel> Hands => Set<HandModel>();
    public DbSet<ImageModel> Images => Set<ImageModel>();
    public DbSet<ChatModel> Chats => Set<ChatModel>();
    public DbSet<PlayerChatModel> PlayersChats => Set<PlayerChatModel>();
    public DbSet<PlayerRoleModel> PlayerRoles => Set<PlayerRoleModel>();
    public DbSet<RefreshTokenModel> RefreshTokens => Set<RefreshTokenModel>();
    public DbSet<AccountRemovalRequestModel> AccountRemovalRequests => Set<AccountRemovalRequestModel>();
    public DbSet<TelegramLoginTokenModel> TelegramLoginTokens => Set<TelegramLoginTokenModel>();
    public DbSet<IdempotencyKeyModel> IdempotencyKeys => Set<IdempotencyKeyModel>();
    public DbSet<ClientExceptionLogModel> ClientExceptionLogs => Set<ClientExceptionLogModel>();
    public DbSet<LanguageRequestModel> LanguageRequests => Set<LanguageRequestModel>();

    /// <summary>Builds a context on a MariaDB/MySQL connection string.</summary>
    public static AldenoDbContext Create(string connectionString) =>
        new(new DbContextOptionsBuilder<AldenoDbContext>().UseAldenoMySql(connectionString).Options);

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Every Point goes through PointConverter into a text column of at most 64 characters. For
        // example, X 37.6 and Y 55.75 are written as "37.6 55.75". On reading, the text is split
        // at the first space, and longitude then latitude are passed to Geocoding.CreatePoint.
        configurationBuilder.Properties<Point>().HaveConversion<PointConverter>().HaveMaxLength(64);
        // Times are stored in UTC, so they are read back as UTC.
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        // DateTime? properties get the same converter, so nullable times also come back as UTC.
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Each area maps its own entities in an IEntityTypeConfiguration beside them.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(AldenoDbContext).Assembly);
        modelBuilder.Entity<PlayerModel>(player =>
        {
            // Version is stored as its string and parsed back with Version.Parse; for example,
            // 1.2.3 is stored as "1.2.3".
            player.Property(p => p.Version).HasConversion(v => v!.ToString(), s => Version.Parse(s)).HasMaxLength(32);
            player.HasIndex(p => p.Email);
            player.HasIndex(p => p.TelegramUserId);
            // Only Hands has a navigation back to the player. Images, chat links, roles and
            // refresh tokens point to him only through PlayerId.
            player.HasMany(p => p.Hands).WithOne(h => h.Player).HasForeignKey(h => h.PlayerId);
            player.HasMany(p => p.Images).WithOne().HasForeignKey(i => i.PlayerId);
            player.HasMany(p => p.PlayersChats).WithOne().HasForeignKey(c => c.PlayerId);
            player.HasMany(p => p.Roles).WithOne().HasForeignKey(r => r.PlayerId);
            player.HasMany(p => p.RefreshTokens).WithOne().HasForeignKey(t => t.PlayerId);
        });
        modelBuilder.Entity<AccountRemovalRequestModel>().HasIndex(r => r.Email);
        modelBuilder.Entity<TelegramLoginTokenModel>().HasIndex(t => t.Token).IsUnique();
        // A player has at most one hand of each type. DbService.GetOrCreatePlayerHandAsync relies
        // on this index to turn a concurrent duplicate insert into a DbUpdateException.
        modelBuilder.Entity<HandModel>().HasIndex(h => new { h.PlayerId, h.HandType }).IsUnique();
        modelBuilder.Entity<RefreshTokenModel>().HasIndex(t => t.Token).IsUnique();
        modelBuilder.Entity<RefreshTokenModel>().Property(t => t.Token).HasMaxLength(128);
        modelBuilder.Entity<IdempotencyKeyModel>(key =>
        {
            key.ToTable("idempotency_key");
            // Allows one row per player and key hash, as the idempotency repository expects.
            key.HasIndex(k => new { k.PlayerId, k.KeyHash }).IsUnique();
            key.Property(k => k.KeyHash).HasMaxLength(32);
            key.Property(k => k.RequestHash).HasMaxLength(32);
            // mediumblob holds response bodies beyond the 64 KB limit of a MySQL blob.
            key.Property(k => k.ResponseBody).HasColumnType("mediumblob");
        });
    }
}

/// <summary>Stores a point as "longitude latitude".</summary>
public class PointConverter() : ValueConverter<Point, string>(
    p => p.X.ToString("R", CultureInfo.InvariantCulture) + " " + p.Y.ToString("R", CultureInfo.InvariantCulture),
    s => Geocoding.CreatePoint(
        double.Parse(s.Substring(0, s.IndexOf(' ')), CultureInfo.InvariantCulture),
        double.Parse(s.Substring(s.IndexOf(' ') + 1), CultureInfo.InvariantCulture)));

/// <summary>Marks a stored time as UTC when it is read.</summary>
public class UtcDateTimeConverter() : ValueConverter<DateTime, DateTime>(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
