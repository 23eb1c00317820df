/*
 * Response shapes for a player's request to be linked to a guest participant: the player summary,
 * the two matching signals, and the request itself with its status and timestamps.
 * GuestLinkRequestResponse.From builds the player part through GuestLinkPlayerResponse.From. It
 * computes the signals through GuestLinkRules only when a tournament is supplied.
 */
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class GuestLinkPlayerResponse
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? AvatarPath { get; set; }
    public int Rating { get; set; }
    public int Games { get; set; }
    public DateTime CreatedAt { get; set; }

    public bool IsNew { get; set; }

    /// <summary>
    /// Rating is the left-hand rating, or HandModel's default rating when the player has no
    /// left-hand record, while Games sums games across all hands. The avatar lookup receives an
    /// empty list when Images is null.
    /// </summary>
    public static GuestLinkPlayerResponse From(PlayerModel p)
        => new()
        {
            Id = p.Id,
            Name = p.CustomName ?? p.Name ?? p.TelegramUsername ?? string.Empty,
            AvatarPath = PlayerResponse.GetAvatarPath(p.Images ?? new List<ImageModel>()),
            Rating = p.Hands.FirstOrDefault(h => h.HandType == HandType.Left)?.Rating ?? new HandModel().Rating,
            Games = p.Hands.Sum(h => h.Games),
            CreatedAt = p.CreatedAt,
            IsNew = GuestLinkRules.IsNewProfile(p),
        };
}

public class GuestLinkSignalsResponse
{
    public bool SimilarName { get; set; }
    public bool CreatedAfterTournament { get; set; }
}

public class GuestLinkRequestResponse
{
    public int Id { get; set; }
    public int ParticipantId { get; set; }
    public GuestLinkPlayerResponse Player { get; set; } = new();
    public GuestLinkSignalsResponse Signals { get; set; } = new();
    public GuestLinkRequestStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DecidedAt { get; set; }

    /// <summary>
    /// guestName only feeds the signal check. r.Player must be loaded, because the player summary
    /// dereferences it whether or not a tournament is given.
    /// </summary>
    public static GuestLinkRequestResponse From(TournamentGuestLinkRequestModel r,
                                                TournamentModel? tournament = null, string? guestName = null)
    {
        // Без турнира сигналы не считаются — отдаются нули.
        var (similarName, createdAfterTournament) = tournament != null
            ? GuestLinkRules.Signals(tournament, guestName, r.Player)
            : (false, false);

        return new GuestLinkRequestResponse
        {
            Id = r.Id,
            ParticipantId = r.ParticipantId,
            Player = GuestLinkPlayerResponse.From(r.Player),
            Signals = new GuestLinkSignalsResponse
            {
                SimilarName = similarName,
                CreatedAfterTournament = createdAfterTournament,
            },
            Status = r.Status,
            CreatedAt = r.CreatedAt,
            DecidedAt = r.DecidedAt,
        };
    }
}
