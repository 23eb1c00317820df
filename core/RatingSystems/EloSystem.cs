namespace ALDENO.RatingSystems;

/// <summary>A rating system: how a game result changes the ratings of its players.</summary>
public interface IRatingSystem
{
}

/// <summary>The Elo system, whose scale is set by the wins divider.</summary>
public class EloSystem(double winsDivider) : IRatingSystem
{
    public double WinsDivider { get; } = winsDivider;
}
