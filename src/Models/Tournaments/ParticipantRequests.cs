using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class RegisterRequest
{
    /// <summary>
    /// The hand axis (HandType) the player registers on; the participant view later uses it to pick
    /// the player's matching hand.
    /// </summary>
    public HandType HandType { get; set; }

    /// <summary>
    /// Optional — contact phone captured at registration. Stored on
    /// <c>TournamentParticipant.ContactPhone</c> for self-registrations; when
    /// <see cref="RememberPhone"/> is true also written to the player's
    /// <c>ContactPhone</c> for future reuse.
    /// </summary>
    public string? ContactPhone { get; set; }

    /// <summary>
    /// When true, the phone (<see cref="ContactPhone"/>) is also saved to the player's
    /// profile so subsequent tournaments offer it by default.
    /// </summary>
    public bool RememberPhone { get; set; }
}

/// <summary>
/// With OverLimit false, the request is held to the NumberOfParticipants limit.
/// </summary>
public class PromoteFromWaitlistRequest
{
    /// <summary>
    /// When true, the caller (organizer/admin) authorizes the promotion to
    /// proceed past the tournament's <c>NumberOfParticipants</c> limit.
    /// </summary>
    public bool OverLimit { get; set; }
}

public class LimitCutResponse
{
    public int Overflow { get; set; }
    public List<ParticipantResponse> Players { get; set; } = [];
}

public class RemoveParticipantResponse
{
    public bool Declined { get; set; }

    /// <summary>A removal: the entry was deleted (before the start) rather than marked removed.</summary>
    public bool? Hard { get; set; }

    /// <summary>A removal: the matches given to the opponents as walkovers.</summary>
    public IReadOnlyList<int>? AffectedMatchIds { get; set; }

    /// <summary>A removal: the active participants after it.</summary>
    public List<ParticipantResponse>? Participants { get; set; }
}

public class SetCoOrganizerCanFinishRequest
{
    /// <summary>
    /// On a non-nullable bool, Required cannot detect an omitted field, which simply binds as
    /// false.
    /// </summary>
    [Required]
    public bool CanFinish { get; set; }
}

public class SetParticipantPaidRequest
{
    public bool Paid { get; set; }
}

public class SetParticipantSeedRatingRequest
{
    /// <summary>
    /// 100..3000 = per-participant seed rating at tournament build.
    /// null = clear back to the profile-mirrored fallback / 600 default.
    /// </summary>
    [Range(100, 3000)]
    public int? SeedRating { get; set; }
}
