using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ALDENO.DataProviders.Models;

/// <summary>
/// A game between two player hands. Fields ending in 1 belong to PlayerHand1's side, those ending in 2 to PlayerHand2's.
/// </summary>
public class GameModel
{
    /// <summary>How long a submitted game waits for its confirmation before it expires.</summary>
    public static readonly TimeSpan ConfirmationPeriod = TimeSpan.FromDays(7);

    public int Id { get; set; }
    public int PlayerHand1Id { get; set; }
    public HandModel PlayerHand1 { get; set; } = null!;
    public int PlayerHand2Id { get; set; }
    public HandModel PlayerHand2 { get; set; } = null!;
    public decimal Score1 { get; set; }
    public decimal Score2 { get; set; }
    public DateTime SubmitDate { get; set; }
    /// <summary>Set when both sides have confirmed and the ratings were applied.</summary>
    public DateTime? ConfirmDate { get; set; }
    public bool IsConfirmed1 { get; set; }
    public bool IsConfirmed2 { get; set; }
    /// <summary>Each hand's rating before the game, and the change the game made to it.</summary>
    public int StartRatingPlayer1 { get; set; }
    public int StartRatingPlayer2 { get; set; }
    public int RatingDelta1 { get; set; }
    public int RatingDelta2 { get; set; }
    /// <summary>A delta that was computed but not added to the hand's rating (tournament rules).</summary>
    public bool RatingNotApplied1 { get; set; }
    public bool RatingNotApplied2 { get; set; }
    /// <summary>The game counted towards a side's qualification (that hand was not rated yet).</summary>
    public bool IsQualifying { get; set; }
    /// <summary>A qualifying side met a rated hand and got its qualification points multiplied.</summary>
    public bool IsQualifyingMultiplierApplied { get; set; }
    /// <summary>The game changed a rating.</summary>
    public bool IsValuable { get; set; }
    public int? TournamentId { get; set; }
    public int? DiscardedById { get; set; }
    public int? ChatId { get; set; }
    public ChatModel? Chat { get; set; }
    public int? TelegramMessageId { get; set; }
    public int? TelegramTopicId { get; set; }

    public bool IsExpired(DateTime now) => ConfirmDate is null && SubmitDate + ConfirmationPeriod < now;

    public override string ToString() =>
        $"Game {Id}: hand {PlayerHand1Id} {Score1}:{Score2} hand {PlayerHand2Id}";
}

public class GameModelConfiguration : IEntityTypeConfiguration<GameModel>
{
    public void Configure(EntityTypeBuilder<GameModel> game)
    {
        game.ToTable("Games");
        game.Property(g => g.Score1).HasPrecision(3, 1);
        game.Property(g => g.Score2).HasPrecision(3, 1);
        game.HasOne(g => g.PlayerHand1).WithMany().HasForeignKey(g => g.PlayerHand1Id).OnDelete(DeleteBehavior.Restrict);
        game.HasOne(g => g.PlayerHand2).WithMany().HasForeignKey(g => g.PlayerHand2Id).OnDelete(DeleteBehavior.Restrict);
        game.HasOne(g => g.Chat).WithMany().HasForeignKey(g => g.ChatId);
        game.HasIndex(g => g.SubmitDate);
        game.HasIndex(g => g.TournamentId);
    }
}
