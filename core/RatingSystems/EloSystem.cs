namespace ALDENO.RatingSystems;

/// <summary>A rating system: how a game result changes the ratings of its players.</summary>
public interface IRatingSystem
{
    /// <summary>The score a player is expected to take from one game against the opponent (0..1).</summary>
    double GetExpectedScore(int rating, int opponentRating);

    /// <summary>The rating change of a player who took <paramref name="result"/> (1 win, 0.5 draw, 0 loss).</summary>
    int GetDelta(int rating, int opponentRating, double result);
}

/// <summary>The Elo system, whose scale is set by the wins divider.</summary>
public class EloSystem(double winsDivider) : IRatingSystem
{
    /// <summary>The largest change one game can make.</summary>
    public const int KFactor = 32;

    public double WinsDivider { get; } = winsDivider;

    public double GetExpectedScore(int rating, int opponentRating) =>
        1 / (1 + Math.Pow(10, (opponentRating - rating) / WinsDivider));

    public int GetDelta(int rating, int opponentRating, double result) =>
        (int)Math.Round(KFactor * (result - GetExpectedScore(rating, opponentRating)), MidpointRounding.AwayFromZero);
}
