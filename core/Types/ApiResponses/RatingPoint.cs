namespace ALDENO.Types.ApiResponses;

/// <summary>A player's rating at a moment of the rating history.</summary>
public class RatingPoint
{
    public DateTime Date { get; set; }
    public int Rating { get; set; }
}
