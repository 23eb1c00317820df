namespace ALDENO.DataProviders;

/// <summary>The counts behind the navigation badges; Clubs, Admin and Reports are null for players who may not see them.</summary>
public class NavBadges
{
    public int Messages { get; set; }
    public int NewGames { get; set; }
    public int Tournaments { get; set; }
    public int? Clubs { get; set; }
    public int? Admin { get; set; }
    public int? Reports { get; set; }
}
