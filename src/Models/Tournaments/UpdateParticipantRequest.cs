using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>The request for editing a tournament member's entry. Only the hand can be edited (Left/Right — the line at the table);
/// the ranking hand is not editable in the tournament (it's changed in your profile).</summary>
public class UpdateParticipantRequest
{
    /// <summary>The play hand (Left/Right). Only for singles.</summary>
    public HandType HandType { get; set; }
}
