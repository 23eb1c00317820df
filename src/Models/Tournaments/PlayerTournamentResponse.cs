/*
 * Turns a player's history entry into one of two shapes told apart by Kind. Own tournaments carry
 * status, rank, size, place and win/loss counts; external ones carry Url and ImportedDate and
 * leave the own-only fields at their defaults. Enum properties serialize by name.
 */
using System.Text.Json.Serialization;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

/// <summary>One entry in the player's tournament history.</summary>
public class PlayerTournamentResponse
{
    /// <summary>
    /// Tells the client which of the two field groups is filled.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PlayerTournamentKind Kind { get; set; }
    public int TournamentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HandType Axis { get; set; }
    /// <summary>Rating change; positive = gained.</summary>
    public int? RatingDelta { get; set; }
    /// <summary>The RatingDelta above was not applied to the player's live rating.</summary>
    public bool RatingNotApplied { get; set; }

    // Own-only:
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PlayerTournamentStatus? Status { get; set; }
    /// <summary>
    /// For external entries Rank, Place, Wins and Losses stay null and Size stays 0.
    /// </summary>
    public int? Rank { get; set; }
    public int Size { get; set; }
    public string? Place { get; set; }
    public int? Wins { get; set; }
    public int? Losses { get; set; }

    // External-only:
    public string? Url { get; set; }
    public DateTime? ImportedDate { get; set; }

    /// <summary>
    /// IsExternal alone picks the branch; nothing is mixed between the two shapes.
    /// </summary>
    public static PlayerTournamentResponse From(PlayerTournamentEntry e)
    {
        if (!e.IsExternal)
        {
            // Status is Active while the entry is live, otherwise Finished.
            return new PlayerTournamentResponse
            {
                Kind = PlayerTournamentKind.Own,
                TournamentId = e.TournamentId,
                Name = e.Name,
                Date = e.Date,
                Axis = e.Axis,
                Status = e.IsLive ? PlayerTournamentStatus.Active : PlayerTournamentStatus.Finished,
                Rank = e.Rank,
                Size = e.Size,
                Place = e.Place,
                Wins = e.Wins,
                Losses = e.Losses,
                RatingDelta = e.RatingDelta,
                RatingNotApplied = e.RatingNotApplied,
            };
        }

        // TournamentId stays 0 and RatingNotApplied false here, since only the own branch sets
        // them.
        return new PlayerTournamentResponse
        {
            Kind = PlayerTournamentKind.External,
            Name = e.Name,
            Url = e.Url,
            Date = e.Date,
            ImportedDate = e.ImportedDate,
            Axis = e.Axis,
            RatingDelta = e.RatingDelta,
        };
    }
}
