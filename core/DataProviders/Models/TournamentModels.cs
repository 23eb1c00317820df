/*
 * Maps tournaments and everything attached to them to the database: participants, matches,
 * co-organizers, the waitlist, requests to link a guest entry to a player, ladder games and
 * e-mailed confirmation tokens. A tournament owns its child collections through TournamentId
 * foreign keys. Matches point at participants and, optionally, at a rated game. The planned and
 * started formats and the ladder draw are stored as JSON text, using web-style naming with enums
 * written as names. The Version column guards against two saves overwriting each other.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

public class TournamentModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public TournamentStatus Status { get; set; }
    public TournamentType? TournamentType { get; set; }
    /// <summary>The format the organizer planned; <see cref="Schema"/> is the one the tournament was started with.</summary>
    public TournamentSchema? Plan { get; set; }
    public TournamentSchema? Schema { get; set; }
    public byte? LongRounds { get; set; }
    /// <summary>
    /// New tournaments start as one-day events with three sets a match unless the creator sets
    /// otherwise.
    /// </summary>
    public bool IsOneDayFormat { get; set; } = true;
    public byte SetsInMatch { get; set; } = 3;
    /// <summary>UTC; <see cref="StartDateUtcOffsetMinutes"/> gives the local time.</summary>
    public DateTime? StartDate { get; set; }
    public short? StartDateUtcOffsetMinutes { get; set; }
    public DateTime? RegistrationDeadline { get; set; }
    public string? Place { get; set; }
    public int? VenueId { get; set; }
    public VenueModel? Venue { get; set; }
    public int? ChatId { get; set; }
    public ChatModel? Chat { get; set; }
    public int? AnnounceTopicId { get; set; }
    public short? AnnounceRepostAfterMessages { get; set; }
    public byte? AnnounceRepostAfterHours { get; set; }
    /// <summary>Metres from a search point; computed, not stored.</summary>
    [NotMapped]
    public double? DistanceMeters { get; set; }
    public int OrganizerId { get; set; }
    public PlayerModel? Organizer { get; set; }
    public TournamentAccess Access { get; set; }
    public int? MinRating { get; set; }
    public int? MaxRating { get; set; }
    public bool OnlyRated { get; set; }
    public bool OnlyChatMembers { get; set; }
    public byte? MinParticipants { get; set; }
    public byte? MaxParticipants { get; set; }
    public string? EntryFeeNote { get; set; }
    public string? Recap { get; set; }
    public ResultInputMode ResultInputMode { get; set; }
    public bool AllowSelfScheduledScores { get; set; }
    public byte? TablesCount { get; set; }
    /// <summary>
    /// Automatic calling is on by default. Walkovers default to an 11:0 score, stored in a column
    /// of at most 20 characters.
    /// </summary>
    public bool AutoCallEnabled { get; set; } = true;
    public string WalkoverScore { get; set; } = "11:0";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? ResultsPublishedAt { get; set; }
    /// <summary>Bumped on every change; the polling cursor and the version of live pushes.</summary>
    public long Version { get; set; }
    public int? SourceTournamentId { get; set; }
    /// <summary>
    /// Ladder balancing and tiebreak default to on; even-only and auto-start default to off, and
    /// auto-confirm days start unset.
    /// </summary>
    public bool LadderBalance { get; set; } = true;
    public bool LadderTiebreak { get; set; } = true;
    public bool LadderEvenOnly { get; set; }
    public byte? LadderAutoConfirmDays { get; set; }
    public bool LadderAutoStart { get; set; }
    public LadderSeatingMode LadderSeating { get; set; }
    public LadderRegMode? LadderRegMode { get; set; }
    /// <summary>
    /// Stored as a JSON array in a text column, with an element-wise comparer set in the
    /// configuration.
    /// </summary>
    public int[]? LadderDraw { get; set; }

    /// <summary>
    /// Each collection starts as an empty list, so an unloaded collection reads as empty rather
    /// than null. Load it before trusting a count or Any on it.
    /// </summary>
    public List<TournamentCoOrganizerModel> CoOrganizers { get; set; } = new();
    public List<TournamentParticipantModel> Participants { get; set; } = new();
    public List<TournamentWaitlistEntryModel> Waitlist { get; set; } = new();
    public List<TournamentGuestLinkRequestModel> GuestLinkRequests { get; set; } = new();
    public List<TournamentMatchModel> Matches { get; set; } = new();
    public List<TournamentLadderGameModel> LadderGames { get; set; } = new();

    /// <summary>The organizer or a co-organizer (the co-organizers must be loaded).</summary>
    public bool IsManagedBy(int playerId) => playerId != 0 && (OrganizerId == playerId || CoOrganizers.Any(c => c.PlayerId == playerId));
}

public class TournamentParticipantModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public HandType HandType { get; set; }
    public int? SeedNumber { get; set; }
    public int? SeedRating { get; set; }
    public bool Confirmed { get; set; }
    public bool Paid { get; set; }
    public int? RatingDelta { get; set; }
    public int? Placement { get; set; }
    public DateTime RegisteredAt { get; set; }
    public DateTime? DeclinedAt { get; set; }
    public DateTime? LeftAt { get; set; }
    public DateTime? RemovedAt { get; set; }
    /// <summary>Still in the tournament: not declined, left or removed.</summary>
    [NotMapped]
    public bool IsActive => DeclinedAt == null && LeftAt == null && RemovedAt == null;
    public bool IsSelfRegistered { get; set; }
    public string? ContactPhone { get; set; }
    public GuestLinkMode? LinkMode { get; set; }
    public string? LinkedGuestName { get; set; }
    public DateTime? LinkedAt { get; set; }
    public GuestLinkVia? LinkVia { get; set; }
    public int? LinkRatingBefore { get; set; }
    public int? LinkRatingAfter { get; set; }
}

public class TournamentMatchModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public int? Participant1Id { get; set; }
    public TournamentParticipantModel? Participant1 { get; set; }
    public int? Participant2Id { get; set; }
    public TournamentParticipantModel? Participant2 { get; set; }
    /// <summary>The round; group rounds are coded with the group (see GroupRoundCoding).</summary>
    public int? Round { get; set; }
    public BracketKind Bracket { get; set; }
    /// <summary>The place the winner of this match takes (1 for the final, 3 for the third-place match).</summary>
    public byte? PlaceAwarded { get; set; }
    /// <summary>
    /// Plain ids with no foreign key configured here, each paired with a slot number in the
    /// referenced match.
    /// </summary>
    public int? NextMatchId { get; set; }
    public byte? NextMatchSlot { get; set; }
    public int? LoserNextMatchId { get; set; }
    public byte? LoserNextMatchSlot { get; set; }
    public byte? TableNumber { get; set; }
    public TournamentMatchStatus Status { get; set; }
    public byte? SetsToWin { get; set; }
    public decimal? Score1 { get; set; }
    public decimal? Score2 { get; set; }
    public bool IsWalkover { get; set; }
    /// <summary>The participant who won by walkover (or bye).</summary>
    public int? WalkoverWinnerId { get; set; }
    public int? GameId { get; set; }
    public GameModel? Game { get; set; }
    /// <summary>The player who submitted the score.</summary>
    public int? SubmittedById { get; set; }
    public DateTime? SubmitDate { get; set; }
    public bool ConfirmedBySystem { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public DateTime? CalledAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public DateTime? ConfirmDate { get; set; }
    public byte CallAttempts { get; set; }
}

public class TournamentCoOrganizerModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    /// <summary>May press the finish button.</summary>
    public bool CanFinish { get; set; }
}

public class TournamentWaitlistEntryModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel? Player { get; set; }
    public HandType HandType { get; set; }
    public DateTime JoinedAt { get; set; }
    public string? ContactPhone { get; set; }
    /// <summary>Put behind the queue by the manager.</summary>
    public bool Deferred { get; set; }
}

public class TournamentGuestLinkRequestModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    public int ParticipantId { get; set; }
    public int PlayerId { get; set; }
    public PlayerModel Player { get; set; } = null!;
    public GuestLinkRequestStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DecidedAt { get; set; }
}

public class TournamentLadderGameModel
{
    public int Id { get; set; }
    public int TournamentId { get; set; }
    /// <summary>
    /// Participant ids with no foreign key or navigation configured here.
    /// </summary>
    public int RecordedByParticipantId { get; set; }
    public int OpponentParticipantId { get; set; }
    public int SetsRecorder { get; set; }
    public int SetsOpponent { get; set; }
    public DateTime CreatedAt { get; set; }
    public LadderGameStatus Status { get; set; }
    public LadderRejectReason? RejectReason { get; set; }
    public DateTime? DecidedAt { get; set; }
    /// <summary>The rated game, recorded with the recorder as player 1.</summary>
    public int? GameId { get; set; }
    public GameModel? Game { get; set; }
}

/// <summary>An e-mailed participation-confirmation token, stored as its SHA-256 hash.</summary>
public class TournamentParticipationTokenModel
{
    public int Id { get; set; }
    public string TokenHash { get; set; } = string.Empty;
    public int TournamentId { get; set; }
    public int ParticipantId { get; set; }
    public int PlayerId { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public class TournamentModelConfiguration : IEntityTypeConfiguration<TournamentModel>,
    IEntityTypeConfiguration<TournamentParticipantModel>, IEntityTypeConfiguration<TournamentMatchModel>,
    IEntityTypeConfiguration<TournamentCoOrganizerModel>, IEntityTypeConfiguration<TournamentWaitlistEntryModel>,
    IEntityTypeConfiguration<TournamentGuestLinkRequestModel>, IEntityTypeConfiguration<TournamentLadderGameModel>,
    IEntityTypeConfiguration<TournamentParticipationTokenModel>
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. The enum converter writes
    /// enum values as their names, so renaming an enum member stops stored plans from reading back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public void Configure(EntityTypeBuilder<TournamentModel> t)
    {
        t.ToTable("Tournaments");
        t.Property(x => x.Name).HasMaxLength(255);
        t.Property(x => x.Place).HasMaxLength(255);
        t.Property(x => x.EntryFeeNote).HasMaxLength(500);
        t.Property(x => x.WalkoverScore).HasMaxLength(20);
        // Plan and Schema are each written whole into one JSON text column and parsed back on
        // load.
        t.Property(x => x.Plan).HasConversion(s => JsonSerializer.Serialize(s, Json), s => JsonSerializer.Deserialize<TournamentSchema>(s, Json))
            .HasColumnType("text");
        t.Property(x => x.Schema).HasConversion(s => JsonSerializer.Serialize(s, Json), s => JsonSerializer.Deserialize<TournamentSchema>(s, Json))
            .HasColumnType("text");
        // Two arrays are equal when both are null or when they hold the same numbers in the same
        // order. The hash folds the elements left to right, so [3, 1] gives Combine(Combine(0, 3),
        // 1). The snapshot is a copy, so changing an element in place is seen on save.
        t.Property(x => x.LadderDraw).HasConversion(d => JsonSerializer.Serialize(d, Json), s => JsonSerializer.Deserialize<int[]>(s, Json))
            .HasColumnType("text").Metadata.SetValueComparer(new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<int[]?>(
                (a, b) => a == null ? b == null : b != null && a.SequenceEqual(b), a => a == null ? 0 : a.Aggregate(0, HashCode.Combine), a => a == null ? null : a.ToArray()));
        // EF Core puts the loaded Version into the WHERE clause of the UPDATE. If another save
        // changed it first, no row matches and SaveChanges throws a DbUpdateConcurrencyException.
        t.Property(x => x.Version).IsConcurrencyToken();
        // Restrict: a player who organizes a tournament cannot be deleted while that tournament
        // exists.
        t.HasOne(x => x.Organizer).WithMany().HasForeignKey(x => x.OrganizerId).OnDelete(DeleteBehavior.Restrict);
        t.HasOne(x => x.Venue).WithMany().HasForeignKey(x => x.VenueId);
        t.HasOne(x => x.Chat).WithMany().HasForeignKey(x => x.ChatId);
        // Each child collection hangs off the tournament by TournamentId, with no navigation back
        // to it.
        t.HasMany(x => x.CoOrganizers).WithOne().HasForeignKey(c => c.TournamentId);
        t.HasMany(x => x.Participants).WithOne().HasForeignKey(p => p.TournamentId);
        t.HasMany(x => x.Waitlist).WithOne().HasForeignKey(w => w.TournamentId);
        t.HasMany(x => x.GuestLinkRequests).WithOne().HasForeignKey(r => r.TournamentId);
        t.HasMany(x => x.Matches).WithOne().HasForeignKey(m => m.TournamentId);
        t.HasMany(x => x.LadderGames).WithOne().HasForeignKey(g => g.TournamentId);
        t.HasIndex(x => new { x.Status, x.StartDate });
    }

    public void Configure(EntityTypeBuilder<TournamentParticipantModel> p)
    {
        p.ToTable("TournamentParticipants");
        // Restrict here too: a player cannot be deleted while any participant rows for them exist.
        p.HasOne(x => x.Player).WithMany().HasForeignKey(x => x.PlayerId).OnDelete(DeleteBehavior.Restrict);
        p.Property(x => x.ContactPhone).HasMaxLength(32);
        p.Property(x => x.LinkedGuestName).HasMaxLength(255);
        // This index is not unique, so the database alone allows a player more than one row in a
        // tournament.
        p.HasIndex(x => new { x.TournamentId, x.PlayerId });
    }

    public void Configure(EntityTypeBuilder<TournamentMatchModel> m)
    {
        m.ToTable("TournamentMatches");
        // Both slots are optional and restricted: a participant referenced by a match cannot be
        // deleted, and an empty slot stays null.
        m.HasOne(x => x.Participant1).WithMany().HasForeignKey(x => x.Participant1Id).OnDelete(DeleteBehavior.Restrict);
        m.HasOne(x => x.Participant2).WithMany().HasForeignKey(x => x.Participant2Id).OnDelete(DeleteBehavior.Restrict);
        m.HasOne(x => x.Game).WithMany().HasForeignKey(x => x.GameId);
        // Precision 3 with scale 1 holds scores from -99.9 to 99.9 with one decimal, such as 11 or
        // 10.5.
        m.Property(x => x.Score1).HasPrecision(3, 1);
        m.Property(x => x.Score2).HasPrecision(3, 1);
    }

    public void Configure(EntityTypeBuilder<TournamentCoOrganizerModel> c)
    {
        c.ToTable("TournamentCoOrganizers");
        c.HasOne(x => x.Player).WithMany().HasForeignKey(x => x.PlayerId);
        // A player can be a co-organizer of a tournament only once; a duplicate fails on save.
        c.HasIndex(x => new { x.TournamentId, x.PlayerId }).IsUnique();
    }

    public void Configure(EntityTypeBuilder<TournamentWaitlistEntryModel> w)
    {
        w.ToTable("TournamentWaitlist");
        w.HasOne(x => x.Player).WithMany().HasForeignKey(x => x.PlayerId);
        w.Property(x => x.ContactPhone).HasMaxLength(32);
    }

    public void Configure(EntityTypeBuilder<TournamentGuestLinkRequestModel> r)
    {
        r.ToTable("TournamentGuestLinkRequests");
        r.HasOne(x => x.Player).WithMany().HasForeignKey(x => x.PlayerId);
    }

    public void Configure(EntityTypeBuilder<TournamentLadderGameModel> g)
    {
        g.ToTable("TournamentLadderGames");
        g.HasOne(x => x.Game).WithMany().HasForeignKey(x => x.GameId);
    }

    public void Configure(EntityTypeBuilder<TournamentParticipationTokenModel> t)
    {
        t.ToTable("TournamentParticipationTokens");
        // A length of 64 fits a SHA-256 digest written as hex. The unique index lets the hash of a
        // presented token find at most one row.
        t.Property(x => x.TokenHash).HasMaxLength(64);
        t.HasIndex(x => x.TokenHash).IsUnique();
    }
}
