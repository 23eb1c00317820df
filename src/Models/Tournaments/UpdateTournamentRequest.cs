using System.ComponentModel.DataAnnotations;
using ALDENO.Services;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>Editing a tournament. All properties are optional (update = sparse PATCH); the organizer and only in Draft.</summary>
public class UpdateTournamentRequest
{
    /// <summary>
    /// Every property is nullable, so null means "not sent, keep the stored value"; clearing a
    /// value needs JSON null only where a comment says so.
    /// </summary>
    [MaxLength(255)] public string? Name { get; set; }
    [MaxLength(5000)] public string? Description { get; set; }
    public TournamentStatus? Status { get; set; }
    public TournamentAccess? Access { get; set; }
    /// <summary>Sets per match (keeps the old value if not provided).</summary>
    [Range(1, 7)] public byte? SetsInMatch { get; set; }
    /// <summary>The start, UTC (keeps the old one if not provided).</summary>
    public DateTimeOffset? StartDate { get; set; }
    /// <summary>Registration deadline, in your local time (keeps the old one if not provided — a DateTime stored as is).</summary>
    public DateTime? RegistrationDeadline { get; set; }
    [MaxLength(255)] public string? PlaceAddress { get; set; }
    public int? VenueId { get; set; }
    /// <summary>
    /// Nothing here checks that MinRating does not exceed MaxRating; the two are validated each on
    /// its own.
    /// </summary>
    public int? MinRating { get; set; }
    public int? MaxRating { get; set; }
    public bool? OnlyRated { get; set; }
    /// <summary>Only members of the bound chat may register.</summary>
    public bool? OnlyChatMembers { get; set; }
    /// <summary>
    /// Range checks each bound alone; MinParticipants above MaxParticipants is not caught by these
    /// attributes.
    /// </summary>
    [Range(2, 255)] public byte? MinParticipants { get; set; }
    [Range(2, 255)] public byte? MaxParticipants { get; set; }
    [MaxLength(500)] public string? EntryFeeNote { get; set; }
    /// <summary>
    /// Null keeps the current result input mode.
    /// </summary>
    public ResultInputMode? ResultInputMode { get; set; }

    /// <summary>Run auto-calling the next matches by the schedule. What it calls and how often — in Settings → Auto-calling.</summary>
    public bool? AutoCallEnabled { get; set; }

    /// <summary>The organizer changes the bound chat (JSON null = unbind).</summary>
    public int? ChatId { get; set; }

    /// <summary>The forum topic for announcements — JSON null clears it.</summary>
    [Range(0, int.MaxValue)] public int? AnnounceTopicId { get; set; }

    /// <summary>Re-publish the registration post after this many new chat messages — JSON null turns it off.</summary>
    [ZeroOrRange(5, 1000)]
    public short? AnnounceRepostAfterMessages { get; set; }

    /// <summary>Re-publish the registration post after this long — JSON null turns the rule off.</summary>
    [ZeroOrRange(1, 72)]
    public byte? AnnounceRepostAfterHours { get; set; }

    /// <summary>The score a walkover is recorded as — JSON null clears it.</summary>
    [MaxLength(20)] public string? WalkoverScore { get; set; }

    /// <summary>Stages (from the designer/template); null — unchanged; an empty list is an error.</summary>
    public TournamentSchema? Plan { get; set; }

    /// <summary>Co-organizers (player id + permission set). An empty list removes them all; null — unchanged.</summary>
    public List<CoOrganizerEntry>? CoOrganizers { get; set; }

    /// <summary>Ladder-only settings. Applies only while the tournament is still a ladder; null — unchanged. The API layer does not validate them —
    /// <see cref="LadderSettingsRequest.ToSettings" /> and the tournament service do.</summary>
    public LadderSettingsRequest? Ladder { get; set; }
}
