/*
 * Copies a GameModel into a response and wraps both players' hands as Hand objects. Each side of
 * the game has its own paired fields suffixed 1 and 2: score, rating delta, starting rating,
 * confirmation flag and hand. The hand ids are copied alongside the expanded hands.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Models.Responses;

public class GameResponse
{
    public GameResponse(GameModel game)
    {
        Id = game.Id;
        Score1 = game.Score1;
        Score2 = game.Score2;
        SubmitDate = game.SubmitDate;
        ConfirmDate = game.ConfirmDate;
        RatingDelta1 = game.RatingDelta1;
        RatingDelta2 = game.RatingDelta2;
        StartRatingPlayer1 = game.StartRatingPlayer1;
        StartRatingPlayer2 = game.StartRatingPlayer2;
        IsQualifying = game.IsQualifying;
        IsQualifyingMultiplierApplied = game.IsQualifyingMultiplierApplied;
        IsConfirmed1 = game.IsConfirmed1;
        IsConfirmed2 = game.IsConfirmed2;
        TournamentId = game.TournamentId;
        DiscardedById = game.DiscardedById;
        PlayerHand1Id = game.PlayerHand1Id;
        PlayerHand2Id = game.PlayerHand2Id;
        // Hand's constructor reads members of the model it is given, so both PlayerHand1 and
        // PlayerHand2 must be non-null when this runs.
        PlayerHand1 = new Hand(game.PlayerHand1);
        PlayerHand2 = new Hand(game.PlayerHand2);
    }

    public int Id { get; set; }

    /// <summary>
    /// The column type decimal(3, 1) allows one decimal place and at most three digits. For
    /// example, a score of 2.5 fits, and 99.9 is the largest value.
    /// </summary>
    [Column(TypeName = "decimal(3, 1)")]
    public decimal Score1 { get; set; }

    [Column(TypeName = "decimal(3, 1)")]
    public decimal Score2 { get; set; }

    public DateTime SubmitDate { get; set; }
    public DateTime? ConfirmDate { get; set; }

    public int RatingDelta1 { get; set; }
    public int RatingDelta2 { get; set; }

    public int StartRatingPlayer1 { get; set; }
    public int StartRatingPlayer2 { get; set; }
    public bool IsQualifying { get; set; }
    public bool IsQualifyingMultiplierApplied { get; set; }
    public bool IsConfirmed1 { get; set; }
    public bool IsConfirmed2 { get; set; }

    public int? TournamentId { get; set; }

    public int? DiscardedById { get; set; }

    public int PlayerHand1Id { get; set; }
    public int PlayerHand2Id { get; set; }

    public Hand PlayerHand1 { get; set; }
    public Hand PlayerHand2 { get; set; }
}
