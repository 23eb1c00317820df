/*
 * Request body for creating a tournament. It carries the name and description, the format and
 * schema, optional ladder settings, and access and rating limits. It also holds participant
 * bounds, scheduling, venue and chat, co-organizers and announcement repost thresholds.
 * Data-annotation attributes bound lengths and ranges, and nullable numeric fields skip their
 * range check when null.
 */
using System.ComponentModel.DataAnnotations;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class CreateTournamentRequest
{
    [Required]
    [MaxLength(255)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(5000)]
    public string? Description { get; set; }

    public TournamentType? TournamentType { get; set; }

    public TournamentSchema? Plan { get; set; }

    /// <summary>Настройки ладдера.</summary>
    public LadderSettingsRequest? Ladder { get; set; }

    [Range(0, int.MaxValue)]
    public int? AnnounceTopicId { get; set; }

    public TournamentAccess Access { get; set; }
    public int? MinRating { get; set; }
    public int? MaxRating { get; set; }
    public bool OnlyRated { get; set; }
    public bool OnlyChatMembers { get; set; }

    [Range(2, 255)]
    public byte? MinParticipants { get; set; }

    [Range(2, 255)]
    public byte? MaxParticipants { get; set; }

    [MaxLength(500)]
    public string? EntryFeeNote { get; set; }
    public ResultInputMode ResultInputMode { get; set; }

    public bool? AutoCallEnabled { get; set; }

    [Range(1, 255)]
    public byte? LongRounds { get; set; }

    public DateTimeOffset? StartDate { get; set; }

    /// <summary>
    /// Defaults to three sets per match; the allowed range is one to seven.
    /// </summary>
    [Range(1, 7)]
    public byte SetsInMatch { get; set; } = 3;

    public DateTime? RegistrationDeadline { get; set; }

    /// <summary>
    /// Defaults to 11:0 and is kept as free text of up to 20 characters, so its format is not
    /// checked here.
    /// </summary>
    [MaxLength(20)]
    public string WalkoverScore { get; set; } = "11:0";

    [MaxLength(255)]
    public string? PlaceAddress { get; set; }

    public int? VenueId { get; set; }
    public int? ChatId { get; set; }

    public List<CoOrganizerEntry>? CoOrganizers { get; set; }

    [Range(5, 1000)]
    public short? AnnounceRepostAfterMessages { get; set; }

    [Range(1, 72)]
    public byte? AnnounceRepostAfterHours { get; set; }

    public int? SourceTournamentId { get; set; }

    /// <summary>
    /// Defaults to true, so a request that omits the field is treated as one-day.
    /// </summary>
    public bool IsOneDayFormat { get; set; } = true;
}

/// <summary>
/// One co-organizer entry inside the create request, with the same shape as AddCoOrganizerRequest.
/// </summary>
public class CoOrganizerEntry
{
    [Required]
    public int PlayerId { get; set; }

    /// <summary>Право финиш-кнопки.</summary>
    public bool CanFinish { get; set; }
}
