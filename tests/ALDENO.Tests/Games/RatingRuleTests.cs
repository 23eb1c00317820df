/*
 * Checks RatingCalculator.ApplyRatings on games held only in memory, with no database. Each case
 * builds two hands, lets Play apply the rule, then reads the start ratings and deltas written on
 * the game and the Rating, Games, QualificationPoints and IsRated changed on the hands.
 */
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.RatingSystems;

namespace ALDENO.Tests.Games;

/// <summary>The rule a confirmed game applies to both hands: Elo deltas, qualification points and promotion.</summary>
public class RatingRuleTests
{
    private static readonly RatingCalculator Calculator = new(new EloSystem(400));

    private static GameModel Play(HandModel hand1, HandModel hand2, decimal score1, decimal score2)
    {
        var game = new GameModel { PlayerHand1 = hand1, PlayerHand2 = hand2, Score1 = score1, Score2 = score2 };
        Calculator.ApplyRatings(game);
        return game;
    }

    /// <summary>
    /// Thirty games, so one game shows as 31.
    /// </summary>
    private static HandModel Rated(int rating) => new() { Rating = rating, IsRated = true, Games = 30 };

    /// <summary>
    /// With the favourite expected at 0.76, a loss gives 32 * (0 − 0.76) ≈ −24 and a draw 32 * (0.5
    /// − 0.76) ≈ −8.
    /// </summary>
    [Theory]
    [InlineData(3, 1, 8, -8)]    // the favourite wins: expected 0.76, so 32 * 0.24
    [InlineData(1, 3, -24, 24)]  // the underdog wins
    [InlineData(2, 2, -8, 8)]    // a draw takes from the favourite
    public void EloDeltasFollowTheExpectedScore(int score1, int score2, int delta1, int delta2)
    {
        HandModel favourite = Rated(1200), underdog = Rated(1000);
        var game = Play(favourite, underdog, score1, score2);

        Assert.Equal((1200, 1000, delta1, delta2), (game.StartRatingPlayer1, game.StartRatingPlayer2, game.RatingDelta1, game.RatingDelta2));
        Assert.Equal((1200 + delta1, 1000 + delta2, 31, 31), (favourite.Rating, underdog.Rating, favourite.Games, underdog.Games));
        Assert.True(game.IsValuable);
        Assert.False(game.IsQualifying);
    }

    [Fact]
    public void UnratedHandsGatherQualificationPointsDoubledAgainstARatedHand()
    {
        HandModel newcomer = new(), rated = Rated(1000), other = new();
        var game = Play(newcomer, rated, 1, 3);
        // The newcomer loses 1:3, yet gains 2, one point doubled for meeting a rated hand; the
        // rated hand gains no points.
        Assert.Equal((true, true, 2, 0), (game.IsQualifying, game.IsQualifyingMultiplierApplied, newcomer.QualificationPoints, rated.QualificationPoints));
        Assert.Equal((984, 1016), (newcomer.Rating, rated.Rating));

        game = Play(other, newcomer, 3, 0);
        // Two unrated hands get one point each with no multiplier, winner and loser alike: other 0
        // → 1, newcomer 2 → 3.
        Assert.Equal((true, false, 1, 3), (game.IsQualifying, game.IsQualifyingMultiplierApplied, other.QualificationPoints, newcomer.QualificationPoints));
    }

    [Fact]
    public void PointsAtTheTargetPromoteTheHandOnItsNextGame()
    {
        var target = AldenoConfiguration.EloQualificationPoints;
        // ready is over the target and almost is one short of it.
        HandModel ready = new() { QualificationPoints = target + 1, Games = target }, almost = new() { QualificationPoints = target - 1 };
        var game = Play(ready, almost, 3, 0);

        // Promotion clears the points: ready is rated and back at 0.
        Assert.Equal((true, 0), (ready.IsRated, ready.QualificationPoints));
        // The other hand met an already promoted (rated) hand, so its points were doubled, and it waits for its next game.
        Assert.Equal((false, target + 1), (almost.IsRated, almost.QualificationPoints));
        Assert.True(game.IsQualifyingMultiplierApplied);
    }
}
