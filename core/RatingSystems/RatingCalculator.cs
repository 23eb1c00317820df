using ALDENO.Configuration;
using ALDENO.DataProviders.Models;

namespace ALDENO.RatingSystems;

/// <summary>Applies the rating system to the players' hands.</summary>
public interface IRatingCalculator
{
    /// <summary>
    /// Applies a confirmed game to both hands (which must be loaded): promotes a hand whose qualification points reached
    /// the target, stores each start rating and delta on the game, adds the deltas and the game to the hands, and gives
    /// unrated hands their qualification points.
    /// </summary>
    void ApplyRatings(GameModel game);
}

public class RatingCalculator(IRatingSystem ratingSystem) : IRatingCalculator
{
    /// <summary>Qualification points of a game, multiplied when the opponent's hand is rated.</summary>
    public const int QualificationPointsPerGame = 1;
    public const int RatedOpponentMultiplier = 2;

    private readonly IRatingSystem _ratingSystem = ratingSystem;

    public void ApplyRatings(GameModel game)
    {
        HandModel hand1 = game.PlayerHand1, hand2 = game.PlayerHand2;
        // Points gathered up to the target promote the hand on its next game.
        Promote(hand1);
        Promote(hand2);

        var result1 = game.Score1 > game.Score2 ? 1 : game.Score1 < game.Score2 ? 0 : 0.5;
        game.StartRatingPlayer1 = hand1.Rating;
        game.StartRatingPlayer2 = hand2.Rating;
        game.RatingDelta1 = _ratingSystem.GetDelta(hand1.Rating, hand2.Rating, result1);
        game.RatingDelta2 = _ratingSystem.GetDelta(hand2.Rating, hand1.Rating, 1 - result1);

        Qualify(game, hand1, hand2);
        Qualify(game, hand2, hand1);
        hand1.Rating += game.RatingDelta1;
        hand2.Rating += game.RatingDelta2;
        hand1.Games++;
        hand2.Games++;
        game.IsValuable = game.RatingDelta1 != 0 || game.RatingDelta2 != 0;
    }

    private static void Promote(HandModel hand)
    {
        if (!hand.IsRated && hand.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
        {
            hand.IsRated = true;
            hand.QualificationPoints = 0;
        }
    }

    private static void Qualify(GameModel game, HandModel hand, HandModel opponent)
    {
        if (hand.IsRated)
        {
            return;
        }
        game.IsQualifying = true;
        var points = QualificationPointsPerGame;
        if (opponent.IsRated)
        {
            points *= RatedOpponentMultiplier;
            game.IsQualifyingMultiplierApplied = true;
        }
        hand.QualificationPoints += points;
    }
}
