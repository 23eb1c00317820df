/*
 * Turns loaded venue and claim data into response models: one group per venue, holding its claims,
 * each with applicant details and an optional latest note. VenueClaimGroup.From maps every claim
 * through VenueClaimItem.From, which in turn maps the last note through VenueClaimNoteItem.From.
 * Related entities must already be loaded on the input. Missing owner, creator and note author are
 * tolerated, but each claim's User, that user's Hands and the claim's Venue are read without null
 * checks.
 */
using System.Collections.Generic;
using System.Linq;
using ALDENO.API.Models.Responses;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Venues;

namespace ALDENO.API.Models.Venues;

/// <summary>
/// Одно заведение + все claims по нему.
/// </summary>
public class VenueClaimGroup
{
    public int VenueId { get; set; }
    public string Name { get; set; } = "";
    public string? ShortName { get; set; }
    public string? Place { get; set; }
    public string? Phone { get; set; }
    public string? ImportSource { get; set; }
    public int? OwnerUserId { get; set; }
    public string? OwnerName { get; set; }
    /// <summary>ID юзера, создавшего заведение.</summary>
    public int? CreatedByUserId { get; set; }
    public string? CreatedByName { get; set; }
    public List<VenueClaimItem> Claims { get; set; } = [];

    /// <summary>
    /// Owner and creator names use the display name or login. If the related user object is absent,
    /// the name is null even when its id is set. Claims keep the order of data.Claims.
    /// </summary>
    public static VenueClaimGroup From(VenueClaimGroupData data)
    {
        var v = data.Venue;
        return new VenueClaimGroup
        {
            VenueId = v.Id,
            Name = v.Name,
            ShortName = v.ShortName,
            Place = v.Place,
            Phone = v.Phone,
            ImportSource = v.ImportSource,
            OwnerUserId = v.OwnerUserId,
            OwnerName = v.OwnerUser?.GetDisplayNameOrLogin(),
            CreatedByUserId = v.CreatedByUserId,
            CreatedByName = v.CreatedByUser?.GetDisplayNameOrLogin(),
            Claims = [.. data.Claims.Select(VenueClaimItem.From)],
        };
    }
}

/// <summary>
/// Одна заявка пользователя на заведение: данные заявителя и последний комментарий по заявке.
/// </summary>
public class VenueClaimItem
{
    public int Id { get; set; }
    public int VenueId { get; set; }
    public Types.VenueClaimRole Role { get; set; }
    public string? Contact { get; set; }
    public System.DateTime CreatedAt { get; set; }
    /// <summary>True если юзер этого же claim'а в данный момент числится создателем (CreatedByUserId) заведения</summary>
    public bool IsCreator { get; set; }

    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public string? UserNick { get; set; }
    public int? UserRating { get; set; }
    public int? UserGames { get; set; }
    public System.DateTime? UserJoinedAt { get; set; }
    public string? UserAvatarPath { get; set; }

    /// <summary>Последний комментарий по заявке</summary>
    public VenueClaimNoteItem? LastNote { get; set; }
    /// <summary>
    /// Copied from the input rather than derived from LastNote, so a count of 3 may come with a
    /// single note object.
    /// </summary>
    public int NotesCount { get; set; }

    /// <summary>
    /// IsCreator compares the claim's user with the venue's CreatedByUserId as loaded now. A venue
    /// with a null creator never matches. A claim by user 7 on a venue created by user 7 is flagged
    /// true.
    /// </summary>
    public static VenueClaimItem From(VenueClaimData data)
    {
        var claim = data.Claim;
        var u = claim.User;
        // Only the Left hand supplies rating and games; a user without one gets null for both
        // rather than zeros, and if several exist the first one found is used.
        var hand = u.Hands.FirstOrDefault(h => h.HandType == Types.HandType.Left);
        return new VenueClaimItem
        {
            Id = claim.Id,
            VenueId = claim.VenueId,
            Role = claim.Role,
            Contact = claim.Contact,
            CreatedAt = claim.CreatedAt,
            IsCreator = claim.Venue.CreatedByUserId == claim.UserId,
            UserId = u.Id,
            UserName = u.GetDisplayNameOrLogin(),
            UserNick = u.TelegramUsername,
            UserRating = hand?.Rating,
            UserGames = hand?.Games,
            UserJoinedAt = u.CreatedAt,
            UserAvatarPath = PlayerResponse.GetAvatarPath(u.Images),
            LastNote = data.LastNote is null ? null : VenueClaimNoteItem.From(data.LastNote),
            NotesCount = data.NotesCount,
        };
    }
}

/// <summary>Комментарий к заявке</summary>
public class VenueClaimNoteItem
{
    public int Id { get; set; }
    public int AuthorId { get; set; }
    public string AuthorName { get; set; } = "";
    public string Text { get; set; } = "";
    public System.DateTime CreatedAt { get; set; }

    /// <summary>
    /// When Author is not loaded, the name falls back to "#" plus the id, so author 42 becomes
    /// "#42".
    /// </summary>
    public static VenueClaimNoteItem From(VenueClaimNoteModel n) => new()
    {
        Id = n.Id,
        AuthorId = n.AuthorId,
        AuthorName = n.Author?.GetDisplayNameOrLogin() ?? $"#{n.AuthorId}",
        Text = n.Text,
        CreatedAt = n.CreatedAt,
    };
}
