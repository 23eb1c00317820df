using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Types;
using ALDENO.Venues;

namespace ALDENO.API.Models.Venues;

/// <summary>An item on a venue's board.</summary>
public class VenueAnnouncementResponse
{
    public int Id { get; set; }
    public VenueAnnouncementKind Kind { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Text { get; set; }
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }
    public bool IsPinned { get; set; }
    public DateTime CreatedAt { get; set; }

    public static VenueAnnouncementResponse From(VenueAnnouncementModel a) => new()
    {
        Id = a.Id, Kind = a.Kind, Title = a.Title, Text = a.Text, StartsAt = a.From, EndsAt = a.To, IsPinned = a.IsPinned, CreatedAt = a.CreatedAt,
    };
}

/// <summary>A booking; the player's and the venue's names only where the view needs them.</summary>
public class VenueBookingResponse
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public string? VenueName { get; set; }
    public int PlayerId { get; set; }
    public string? PlayerName { get; set; }
    public string? PlayerAvatarPath { get; set; }
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public int Quantity { get; set; }
    public VenueBookingStatus Status { get; set; }
    public decimal Amount { get; set; }
    public DateTime CreatedAt { get; set; }

    public static VenueBookingResponse From(VenueBooking b) => new()
    {
        Id = b.Id, VenueId = b.VenueId, PlayerId = b.PlayerId, StartsAt = b.From, EndsAt = b.To, Quantity = b.Quantity, Status = b.Status,
        Amount = b.Amount, CreatedAt = b.CreatedAt,
    };

    /// <summary>With the player's name and avatar; needs the player loaded.</summary>
    public static VenueBookingResponse FromWithPlayer(VenueBooking b)
    {
        var response = From(b);
        response.PlayerName = b.Player?.GetDisplayNameOrLogin();
        response.PlayerAvatarPath = b.Player is null ? null : PlayerResponse.GetAvatarPath(b.Player.Images);
        return response;
    }

    /// <summary>With the venue's name; needs the venue loaded.</summary>
    public static VenueBookingResponse FromWithVenue(VenueBooking b)
    {
        var response = From(b);
        response.VenueName = b.Venue?.Name;
        return response;
    }
}

/// <summary>One hour of a venue's day: its start and the tables free to book in it.</summary>
public class VenueSlotResponse
{
    public DateTime HourUtc { get; set; }
    public int Free { get; set; }

    public static VenueSlotResponse From(VenueSlot s) => new() { HourUtc = s.HourUtc, Free = s.Free };
}

/// <summary>A venue's day, hour by hour, in the venue's time zone.</summary>
public class VenueAvailabilityResponse
{
    public int VenueId { get; set; }
    public DateOnly Date { get; set; }
    public int TablesCount { get; set; }
    public int ReservedRemainder { get; set; }
    public List<VenueSlotResponse> Slots { get; set; } = [];
}
