/*
 * Response shapes for linking a guest participant to a real player profile: the record of an
 * existing link, a preview of what linking would do, and a candidate player with matching signals.
 * Each type is built by a static From from a model or domain object, mostly by copying fields.
 */
using ALDENO.Tournaments;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

public class LinkedFromResponse
{
    public string GuestName { get; set; } = string.Empty;
    public DateTime At { get; set; }
    public GuestLinkMode Mode { get; set; }
    public GuestLinkVia Via { get; set; }
    public int? RatingBefore { get; set; }
    public int? RatingAfter { get; set; }

    /// <summary>
    /// Returns null when the participant has no LinkMode, which is treated as not linked. Otherwise
    /// a missing guest name becomes an empty string, and a missing time or link channel falls back
    /// to its default value.
    /// </summary>
    public static LinkedFromResponse? From(DataProviders.Models.TournamentParticipantModel p)
    {
        var mode = p.LinkMode;
        return mode == null
            ? null
            : new LinkedFromResponse
            {
                GuestName = p.LinkedGuestName ?? string.Empty,
                At = p.LinkedAt ?? default,
                Mode = mode.Value,
                Via = p.LinkVia ?? default,
                RatingBefore = p.LinkRatingBefore,
                RatingAfter = p.LinkRatingAfter,
            };
    }
}

public class GuestLinkPreviewResponse
{
    public GuestLinkMode Mode { get; set; }
    public GuestLinkAppendReason? AppendReason { get; set; }

    public int? RatingBefore { get; set; }
    public int? RatingAfter { get; set; }
    public int? RatingDelta { get; set; }
    public int Games { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int? Placement { get; set; }
    public int PlayerRating { get; set; }
    public int PlayerGames { get; set; }
    public int? QualificationPoints { get; set; }
    public int QualificationTarget { get; set; }

    /// <summary>
    /// RatingDelta is derived as after minus before. Lifted nullable subtraction gives null when
    /// either side is null; for example, 1200 before and 1235 after gives 35.
    /// </summary>
    public static GuestLinkPreviewResponse From(GuestLinkPreview p)
        => new()
        {
            Mode = p.Mode,
            AppendReason = p.AppendReason,
            RatingBefore = p.RatingBefore,
            RatingAfter = p.RatingAfter,
            RatingDelta = p.RatingAfter - p.RatingBefore,
            Games = p.Games,
            Wins = p.Wins,
            Losses = p.Losses,
            Placement = p.Placement,
            PlayerRating = p.PlayerRating,
            PlayerGames = p.PlayerGames,
            QualificationPoints = p.QualificationPoints,
            QualificationTarget = p.QualificationTarget,
        };
}

/// <summary>
/// Candidate player offered for a guest link. The player part is built by
/// GuestLinkPlayerResponse.From, and the signals and flags are copied from the domain candidate.
/// </summary>
public class GuestLinkCandidateResponse
{
    public GuestLinkPlayerResponse Player { get; set; } = new();
    public GuestLinkSignalsResponse Signals { get; set; } = new();
    /// <summary>
    /// Copied from the candidate, and separate from Player.IsNew, which GuestLinkPlayerResponse
    /// computes itself.
    /// </summary>
    public bool IsNew { get; set; }
    /// <summary>Уже участвует в этом турнире.</summary>
    public bool InTournament { get; set; }

    public static GuestLinkCandidateResponse From(GuestLinkCandidate c)
        => new()
        {
            Player = GuestLinkPlayerResponse.From(c.Player),
            Signals = new GuestLinkSignalsResponse
            {
                SimilarName = c.SimilarName,
                CreatedAfterTournament = c.CreatedAfterTournament,
            },
            IsNew = c.IsNew,
            InTournament = c.InTournament,
        };
}
