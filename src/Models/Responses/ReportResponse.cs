namespace ALDENO.API.Models.Responses;

/// <summary>The response to a complaint: the id of the stored complaint and whether the reported player got blocked;
/// the final decision is taken by moderation, not by this response.</summary>
public class ReportResponse
{
    /// <summary>
    /// The id of the stored complaint.
    /// </summary>
    public int Id { get; set; }

    /// <summary>Whether the reported player is blocked.</summary>
    public bool Blocked { get; set; }
}
