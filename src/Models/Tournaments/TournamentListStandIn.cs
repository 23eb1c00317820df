using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.API.Models.Tournaments;

// Stand-in until issue 10 (tournaments) brings TournamentResponse.cs into the build: delete this file then. It holds the
// members of that file that the venues use, over the stand-in tournament model.

public class TournamentResponse
{
    /// <summary>Rounds a distance DOWN to a multiple of the configured precision — the exact value never leaves the server.</summary>
    internal static int? BlurDistance(double? distanceMeters, int geoPrecision) =>
        distanceMeters is null ? null : (int)(distanceMeters.Value / Math.Max(1, geoPrecision)) * Math.Max(1, geoPrecision);
}

/// <summary>Compact tournament row for list screens.</summary>
public class TournamentListItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TournamentStatus Status { get; set; }
    public TournamentType? TournamentType { get; set; }
    public DateTime? StartDate { get; set; }
    public string? PlaceAddress { get; set; }
    public int OrganizerId { get; set; }
    public string OrganizerName { get; set; } = string.Empty;
    public int? DistanceMeters { get; set; }
    public DateTime CreatedAt { get; set; }

    public static TournamentListItem From(TournamentModel m, int requesterId = 0, int geoPrecision = 500) => new()
    {
        Id = m.Id,
        Name = m.Name,
        Status = m.Status,
        TournamentType = m.TournamentType,
        StartDate = m.StartDate,
        PlaceAddress = m.Place,
        OrganizerId = m.OrganizerId,
        OrganizerName = m.Organizer?.CustomName ?? m.Organizer?.Name ?? m.Organizer?.TelegramUsername ?? string.Empty,
        DistanceMeters = TournamentResponse.BlurDistance(m.DistanceMeters, geoPrecision),
        CreatedAt = m.CreatedAt,
    };
}

/// <summary>A page of list-card tournament summaries.</summary>
public class TournamentsPageResponse
{
    public TournamentsPageResponse(List<TournamentListItem> items, Pagination.PageInfo pageInfo)
    {
        Items = items;
        PageInfo = pageInfo;
    }

    public List<TournamentListItem> Items { get; }
    public Pagination.PageInfo PageInfo { get; }
}
