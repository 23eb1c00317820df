namespace ALDENO.RatingSystems;

/// <summary>Applies the rating system to the players' hands.</summary>
public interface IRatingCalculator
{
}

public class RatingCalculator(IRatingSystem ratingSystem) : IRatingCalculator
{
    private readonly IRatingSystem _ratingSystem = ratingSystem;
}
