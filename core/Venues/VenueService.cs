/*
 * Keeps the venue directory, ownership claims and venue representatives in the application
 * database through one EF Core context. Listing and duplicate searches filter in SQL and then work
 * out distances in memory when a point is given. A venue can be created with an optional pending
 * owner claim, and other users file claims of their own. Moderators resolve claims with
 * ResolveClaimAsync, which may move ownership and clear representatives, while owners resolve
 * representative claims themselves. Access checks draw on the owner and representative rows, on a
 * global role the caller passes in, and on the roles stored for the player. Each method that
 * writes saves its changes with one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Telegram.Bot;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.Venues;

/// <summary>The venue directory, claims and representatives on the application database; the booking side is in VenueService.Bookings.cs.</summary>
public partial class VenueService(AldenoDbContext db, TimeProvider timeProvider, ITelegramBotClient bot, ILogger<VenueService> logger) : IVenueService
{
    /// <summary>How near a venue of a like name must be to count as a probable duplicate of a new one.</summary>
    private const double DuplicateRadiusMeters = 2000;

    /// <summary>
    /// Upper bound on how many candidates FindNearDuplicatesAsync returns, with or without a point.
    /// </summary>
    private const int MaxDuplicates = 10;

    /// <summary>
    /// Current time as a UTC DateTime, read through the injected TimeProvider so that every
    /// timestamp written here comes from one clock.
    /// </summary>
    private DateTime Now => timeProvider.GetUtcNow().UtcDateTime;

    private IQueryable<VenueModel> Venues => db.Set<VenueModel>();

    private IQueryable<VenueClaimModel> Claims => db.Set<VenueClaimModel>();

    /// <summary>
    /// Filters in the database and then pages in one of two ways. With no origin, the ordering and
    /// paging run in SQL. With an origin, every match is loaded and sorted by distance in memory.
    /// TotalCount is written onto the passed pageInfo, which is then returned.
    /// </summary>
    public async Task<(List<VenueModel> Items, PageInfo Page)> ListVenuesAsync(string? query, bool mine, bool bookableOnly, int callerId,
        Point? origin, PageInfo pageInfo, CancellationToken cancellationToken = default)
    {
        var venues = Venues.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(query))
        {
            var text = query.Trim();
            // A match in any of the three fields is enough; ShortName and Place are checked only
            // when they are set.
            venues = venues.Where(v => v.Name.Contains(text) || (v.ShortName != null && v.ShortName.Contains(text))
                || (v.Place != null && v.Place.Contains(text)));
        }
        if (mine)
        {
            // A caller id of zero or below matches no venue, so an anonymous caller asking for
            // "mine" gets an empty page.
            venues = venues.Where(v => callerId > 0 && (v.OwnerUserId == callerId || v.Representatives.Any(r => r.PlayerId == callerId)));
        }
        if (bookableOnly)
        {
            // Only venues that have an owner, a price and automatic booking mode pass this filter.
            venues = venues.Where(v => v.OwnerUserId != null && v.PricePerHour != null && v.BookingMode == BookingMode.Auto);
        }

        // Pages are 1-based and anything below 1 counts as page 1. For example, page 3 with size
        // 20 skips 40 rows, and page 0 skips none.
        var skip = (Math.Max(1, pageInfo.CurrentPage) - 1) * pageInfo.PageSize;
        if (origin is null)
        {
            pageInfo.TotalCount = await venues.CountAsync(cancellationToken);
            // The Id tie-break keeps the order stable between pages when names repeat.
            return (await venues.OrderBy(v => v.Name).ThenBy(v => v.Id).Skip(skip).Take(pageInfo.PageSize).ToListAsync(cancellationToken), pageInfo);
        }

        // Distances are measured in code, so every match is read and ordered here; venues without a point come last.
        var all = await venues.ToListAsync(cancellationToken);
        // DistanceMeters is only set on the loaded objects, which are untracked. It is not saved.
        all.ForEach(v => v.DistanceMeters = v.Location is null ? null : Geocoding.DistanceMeters(origin, v.Location));
        pageInfo.TotalCount = all.Count;
        // A venue without a distance sorts as double.MaxValue, so it follows every venue that has
        // one.
        return (all.OrderBy(v => v.DistanceMeters ?? double.MaxValue).ThenBy(v => v.Id).Skip(skip).Take(pageInfo.PageSize).ToList(), pageInfo);
    }

    /// <summary>
    /// Returns every venue the caller owns or represents. Each ManagedVenue gets a flag for whether
    /// the caller owns it and the caller's representative permissions, or None when the caller is
    /// only the owner.
    /// </summary>
    public async Task<IEnumerable<ManagedVenue>> GetManagedVenuesAsync(int callerId, CancellationToken cancellationToken = default)
    {
        var venues = await Venues.AsNoTracking().Include(v => v.Representatives)
            .Where(v => callerId > 0 && (v.OwnerUserId == callerId || v.Representatives.Any(r => r.PlayerId == callerId)))
            .OrderBy(v => v.Name).ThenBy(v => v.Id)
            .ToListAsync(cancellationToken);
        return venues.Select(v => new ManagedVenue(v, v.OwnerUserId == callerId,
            v.Representatives.FirstOrDefault(r => r.PlayerId == callerId)?.Permissions ?? VenueRepresentativePermissions.None)).ToList();
    }

    /// <summary>
    /// Any representative counts, whatever their permissions. The check reads
    /// venue.Representatives, so callers must have loaded them, as the methods here do with
    /// Include.
    /// </summary>
    public bool CanManage(VenueModel venue, int callerId, bool isAdmin) =>
        isAdmin || (callerId > 0 && (venue.OwnerUserId == callerId || venue.Representatives.Any(r => r.PlayerId == callerId)));

    /// <summary>
    /// Stricter than CanManage: a representative passes only when their permissions include the
    /// TopUpWallet flag, while the owner and admins always pass.
    /// </summary>
    public bool CanTopUpWallet(VenueModel venue, int callerId, bool isAdmin) =>
        isAdmin || (callerId > 0 && (venue.OwnerUserId == callerId
            || venue.Representatives.Any(r => r.PlayerId == callerId && r.Permissions.HasFlag(VenueRepresentativePermissions.TopUpWallet))));

    /// <summary>
    /// Name matching works both ways. A venue counts when its name contains the new name, or the
    /// new name contains its name, so "Club" and "Club North" find each other. A short name is only
    /// matched when it contains the new name.
    /// </summary>
    public async Task<IEnumerable<VenueModel>> FindNearDuplicatesAsync(string name, Point? location, CancellationToken cancellationToken = default)
    {
        var text = name.Trim();
        var candidates = await Venues.AsNoTracking()
            .Where(v => v.Name.Contains(text) || text.Contains(v.Name) || (v.ShortName != null && v.ShortName.Contains(text)))
            .ToListAsync(cancellationToken);
        if (location is null)
        {
            // With no point to compare against, the first ten like-named venues by name are
            // returned.
            return candidates.OrderBy(v => v.Name).ThenBy(v => v.Id).Take(MaxDuplicates).ToList();
        }

        // With a point, a like-named venue counts when it is near or has no point of its own.
        candidates.ForEach(v => v.DistanceMeters = v.Location is null ? null : Geocoding.DistanceMeters(location, v.Location));
        // For example, like-named venues at 500 m, at 2500 m and with no point: the 500 m one
        // comes first, the pointless one last, and the 2500 m one is dropped.
        return candidates.Where(v => v.DistanceMeters is null or <= DuplicateRadiusMeters)
            .OrderBy(v => v.DistanceMeters ?? double.MaxValue).ThenBy(v => v.Id).Take(MaxDuplicates).ToList();
    }

    /// <summary>
    /// The locations flag decides how much is loaded. When it is set, owner and representative
    /// players with their images, tables, announcements and chat come in split queries, which
    /// avoids one wide joined result. The distance is only filled when setDistance is true and both
    /// points exist.
    /// </summary>
    public async Task<VenueModel?> GetVenueAsync(int venueId, bool locations, bool includeTournaments, Point? from, bool setDistance,
        CancellationToken cancellationToken = default)
    {
        var venues = Venues.AsNoTracking();
        if (locations)
        {
            venues = venues.Include(v => v.OwnerUser).ThenInclude(p => p!.Images)
                .Include(v => v.Representatives).ThenInclude(r => r.Player).ThenInclude(p => p!.Images)
                .Include(v => v.Tables)
                .Include(v => v.Announcements)
                .Include(v => v.Chat)
                .AsSplitQuery();
        }
        var venue = await venues.FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        if (venue is not null && setDistance && from is not null && venue.Location is not null)
        {
            venue.DistanceMeters = Geocoding.DistanceMeters(from, venue.Location);
        }
        return venue;
    }

    /// <summary>
    /// Gives the status of the caller's newest claim on the venue, taking the later Id when
    /// timestamps tie. The cast to a nullable status makes the result null when there is no claim
    /// or the caller id is not positive, rather than the enum's default value.
    /// </summary>
    public Task<VenueClaimStatus?> GetMyClaimStatusAsync(int venueId, int callerId, CancellationToken cancellationToken = default) =>
        Claims.Where(c => c.VenueId == venueId && c.UserId == callerId && callerId > 0)
            .OrderByDescending(c => c.CreatedAt).ThenByDescending(c => c.Id)
            .Select(c => (VenueClaimStatus?)c.Status)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Checks run in this order: a positive caller id, then the address, then the reserved
    /// remainder. The venue is built only after all of them pass, so a failure writes nothing.
    /// </summary>
    public async Task<CreateResult> CreateVenueAsync(CreateVenueInput input, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default)
    {
        if (callerId <= 0)
        {
            return new(VenueServiceError.Forbidden);
        }
        var place = Clean(input.Place);
        // The coordinates must be in range, and the venue needs either a real point or a place
        // text. A 0,0 point with an empty place is rejected.
        if (!IsValidPoint(input.Location) || (!HasPoint(input.Location) && place is null))
        {
            return new(VenueServiceError.InvalidAddress);
        }
        if (!IsValidRemainder(input.ReservedRemainder, input.TablesCount))
        {
            return new(VenueServiceError.InvalidReservedRemainder);
        }

        var now = Now;
        var venue = new VenueModel
        {
            Name = input.Name.Trim(),
            ShortName = Clean(input.ShortName),
            Location = HasPoint(input.Location) ? input.Location : null,
            Place = place,
            OpeningHours = Clean(input.OpeningHours),
            Phone = Clean(input.Phone),
            Telegram = Clean(input.Telegram),
            Site = Clean(input.Site),
            Description = Clean(input.Description),
            TablesCount = input.TablesCount,
            PricePerHour = input.PricePerHour,
            ReservedRemainder = input.ReservedRemainder,
            AutoConfirmBookings = input.AutoConfirmBookings,
            TimeZone = Clean(input.TimeZone),
            CreatedByUserId = callerId,
            // A venue registered by a moderator or an administrator needs no vetting.
            IsVerified = role != VenueGlobalRole.None,
            SourceProvider = input.Source?.Provider,
            SourcePlaceId = input.Source?.PlaceId,
            SourceUrl = input.Source?.Url,
            CreatedAt = now,
            UpdatedAt = now,
        };
        db.Add(venue);
        if (input.ClaimOwner)
        {
            // The claim role defaults to Owner and is also copied onto the venue next to the claim
            // itself.
            venue.ClaimRole = input.ClaimRole ?? VenueClaimRole.Owner;
            venue.ClaimContact = Clean(input.ClaimContact);
            // The claim is linked through the Venue navigation rather than an id. The one
            // SaveChangesAsync below inserts both rows and fills in the new VenueId. Because the
            // claimant is also the creator, GetClaimGroupsAsync sorts this claim under NewVenue.
            db.Add(new VenueClaimModel
            {
                Venue = venue, UserId = callerId, Role = venue.ClaimRole.Value, Contact = venue.ClaimContact,
                Status = VenueClaimStatus.Pending, CreatedAt = now,
            });
        }
        await db.SaveChangesAsync(cancellationToken);
        return new(Venue: venue);
    }

    /// <summary>
    /// Works as a partial update. A null input field keeps the stored value. A blank string clears
    /// an optional text, because Clean returns null. The name is only replaced by a non-blank value
    /// and is never cleared.
    /// </summary>
    public async Task<VenueResult> UpdateVenueAsync(int venueId, UpdateVenueInput input, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default)
    {
        // The venue is tracked so the assignments below are saved. Representatives are included
        // because CanManage reads them.
        var venue = await Venues.Include(v => v.Representatives).FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        if (venue is null)
        {
            return new(VenueServiceError.NotFound);
        }
        // Any global role skips the owner and representative check.
        if (role == VenueGlobalRole.None && !CanManage(venue, callerId, false))
        {
            return new(VenueServiceError.Forbidden);
        }
        if (input.Location is not null && !IsValidPoint(input.Location))
        {
            return new(VenueServiceError.InvalidAddress);
        }
        // A null location keeps the stored one, a 0,0 point clears it, and any other valid point
        // replaces it.
        var location = input.Location is null ? venue.Location : HasPoint(input.Location) ? input.Location : null;
        var place = input.Place is null ? venue.Place : Clean(input.Place);
        // The address rule from creation is checked on the merged values. For example, a venue
        // with only a place, updated with Place set to spaces and no location, ends with neither
        // and is rejected.
        if (location is null && place is null)
        {
            return new(VenueServiceError.InvalidAddress);
        }
        var tablesCount = input.TablesCount ?? venue.TablesCount;
        var reservedRemainder = input.ReservedRemainder ?? venue.ReservedRemainder;
        // The remainder is checked against the merged table count, so lowering TablesCount alone
        // can fail when the stored remainder no longer fits.
        if (!IsValidRemainder(reservedRemainder, tablesCount))
        {
            return new(VenueServiceError.InvalidReservedRemainder);
        }

        if (!string.IsNullOrWhiteSpace(input.Name))
        {
            venue.Name = input.Name.Trim();
        }
        venue.Location = location;
        venue.Place = place;
        venue.ShortName = input.ShortName is null ? venue.ShortName : Clean(input.ShortName);
        venue.OpeningHours = input.OpeningHours is null ? venue.OpeningHours : Clean(input.OpeningHours);
        venue.Phone = input.Phone is null ? venue.Phone : Clean(input.Phone);
        venue.Telegram = input.Telegram is null ? venue.Telegram : Clean(input.Telegram);
        venue.Site = input.Site is null ? venue.Site : Clean(input.Site);
        venue.Description = input.Description is null ? venue.Description : Clean(input.Description);
        venue.TimeZone = input.TimeZone is null ? venue.TimeZone : Clean(input.TimeZone);
        venue.TablesCount = tablesCount;
        venue.ReservedRemainder = reservedRemainder;
        // Nullable numbers and flags here can be changed but not cleared, since null means keep.
        venue.PricePerHour = input.PricePerHour ?? venue.PricePerHour;
        venue.AutoConfirmBookings = input.AutoConfirmBookings ?? venue.AutoConfirmBookings;
        venue.UpdatedAt = Now;
        await db.SaveChangesAsync(cancellationToken);
        return new();
    }

    /// <summary>
    /// The venue is read untracked and is only used for checks. The only row written is the new
    /// claim.
    /// </summary>
    public async Task<ClaimResult> ClaimAsync(int venueId, int callerId, VenueClaimRole role, string? contact,
        CancellationToken cancellationToken = default)
    {
        var venue = await Venues.AsNoTracking().Include(v => v.Representatives).FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        if (venue is null)
        {
            return new(VenueServiceError.NotFound);
        }
        if (venue.OwnerUserId == callerId)
        {
            return new(VenueServiceError.AlreadyOwned);
        }
        // An existing representative may still file an Owner claim. Only asking again for the
        // representative role is refused.
        if (role == VenueClaimRole.Representative && venue.Representatives.Any(r => r.PlayerId == callerId))
        {
            return new(VenueServiceError.RepresentativeAlreadyExists);
        }

        // The contact is cleaned before it is compared, so "  x " and "x" count as the same claim.
        contact = Clean(contact);
        var pending = await Claims.FirstOrDefaultAsync(c => c.VenueId == venueId && c.UserId == callerId && c.Status == VenueClaimStatus.Pending,
            cancellationToken);
        if (pending is not null)
        {
            // The same claim again is taken as already made; another one waits until the pending one is decided.
            return pending.Role == role && pending.Contact == contact ? new(AlreadyExisted: true) : new(VenueServiceError.ClaimAlreadyPending);
        }

        db.Add(new VenueClaimModel
        {
            VenueId = venueId, UserId = callerId, Role = role, Contact = contact, Status = VenueClaimStatus.Pending, CreatedAt = Now,
        });
        await db.SaveChangesAsync(cancellationToken);
        return new();
    }

    /// <summary>
    /// Loads every claim with the given status and its venue, owner, creator and claimant, oldest
    /// first. The claims are then grouped per venue, each with its latest internal note and its
    /// note count.
    /// </summary>
    public async Task<IEnumerable<VenueClaimGroupData>> GetClaimGroupsAsync(VenueClaimStatus status, VenueClaimOriginFilter originFilter,
        CancellationToken cancellationToken = default)
    {
        var claims = ClaimsWithClaimant().Include(c => c.Venue).ThenInclude(v => v.OwnerUser)
            .Include(c => c.Venue).ThenInclude(v => v.CreatedByUser)
            .Where(c => c.Status == status);
        // NewVenue keeps claims made by the user who created the venue. ExistingVenue keeps the
        // rest, including venues with no recorded creator.
        claims = originFilter switch
        {
            VenueClaimOriginFilter.NewVenue => claims.Where(c => c.Venue.CreatedByUserId == c.UserId),
            VenueClaimOriginFilter.ExistingVenue => claims.Where(c => c.Venue.CreatedByUserId == null || c.Venue.CreatedByUserId != c.UserId),
            _ => claims,
        };
        var list = await claims.OrderBy(c => c.CreatedAt).ThenBy(c => c.Id).ToListAsync(cancellationToken);

        var ids = list.Select(c => c.Id).ToList();
        // Notes() orders notes by time, so LastOrDefault on each lookup group gives the newest
        // note. A claim with no notes gets an empty group, which gives null and a count of 0.
        var notes = (await Notes().Where(n => ids.Contains(n.ClaimId)).ToListAsync(cancellationToken)).ToLookup(n => n.ClaimId);
        // GroupBy keeps the order in which venues first appear, so groups follow their oldest
        // matching claim.
        return list.GroupBy(c => c.VenueId)
            .Select(g => new VenueClaimGroupData(g.First().Venue,
                g.Select(c => new VenueClaimData(c, notes[c.Id].LastOrDefault(), notes[c.Id].Count())).ToList()))
            .ToList();
    }

    /// <summary>
    /// Only callers with a global role may resolve a claim here. Every validation runs before any
    /// change, and the claim, the owner change, the representative rows and the note are all saved
    /// together.
    /// </summary>
    public async Task<ResolveClaimResult> ResolveClaimAsync(int claimId, ResolveClaimInput input, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default)
    {
        if (role == VenueGlobalRole.None)
        {
            return new(VenueServiceError.Forbidden);
        }
        // The claim and its venue with representatives are tracked, because approval changes all
        // of them.
        var claim = await ClaimsWithClaimant(tracking: true).Include(c => c.Venue).ThenInclude(v => v.Representatives)
            .FirstOrDefaultAsync(c => c.Id == claimId, cancellationToken);
        if (claim is null)
        {
            return new(VenueServiceError.ClaimNotFound);
        }
        if (claim.Status != VenueClaimStatus.Pending)
        {
            return new(VenueServiceError.ClaimAlreadyResolved);
        }
        var venue = claim.Venue;
        // When VenueClaimRouting.IsOwnerDecision is true for this claim role and owner, the claim
        // is refused here with RepresentativeRequestNotOwner.
        if (VenueClaimRouting.IsOwnerDecision(claim.Role, venue.OwnerUserId))
        {
            return new(VenueServiceError.RepresentativeRequestNotOwner);
        }

        var message = Clean(input.UserMessage);
        // A rejection needs a reason code from VenueClaimReasons.All, and the Other code also
        // needs a message for the user.
        if (!input.Approve)
        {
            var reason = Clean(input.ReasonCode);
            if (reason is null)
            {
                return new(VenueServiceError.ClaimReasonRequired);
            }
            if (!VenueClaimReasons.All.Contains(reason))
            {
                return new(VenueServiceError.ClaimInvalidReason);
            }
            if (reason == VenueClaimReasons.Other && message is null)
            {
                return new(VenueServiceError.ClaimMessageRequired);
            }
            claim.ReasonCode = reason;
        }

        var now = Now;
        int? previousOwnerId = null;
        var removed = new List<int>();
        if (input.Approve && claim.Role == VenueClaimRole.Owner)
        {
            // For example, a venue owned by 7 with representatives 12 and 15 gets an approved
            // Owner claim from 12. PreviousOwnerId becomes 7, removed is [15], both representative
            // rows are deleted and 12 becomes the owner.
            if (venue.OwnerUserId is int previous && previous != claim.UserId)
            {
                // A new owner chooses their own representatives.
                previousOwnerId = previous;
                removed.AddRange(venue.Representatives.Where(r => r.PlayerId != claim.UserId).Select(r => r.PlayerId));
                db.RemoveRange(venue.Representatives);
            }
            else
            {
                // When the venue had no owner, or the claimant already owns it, only the
                // claimant's own representative row goes, so they are not both owner and
                // representative.
                db.RemoveRange(venue.Representatives.Where(r => r.PlayerId == claim.UserId));
            }
            venue.OwnerUserId = claim.UserId;
            venue.UpdatedAt = now;
        }
        else if (input.Approve && venue.OwnerUserId != claim.UserId && venue.Representatives.All(r => r.PlayerId != claim.UserId))
        {
            // Approving any other role adds a representative row, with no permissions set here,
            // unless the claimant already owns or represents the venue. In that case only the
            // claim status changes.
            db.Add(new VenueRepresentativeModel { VenueId = venue.Id, PlayerId = claim.UserId, CreatedAt = now });
        }

        claim.Status = input.Approve ? VenueClaimStatus.Approved : VenueClaimStatus.Rejected;
        claim.UserMessage = message;
        claim.ResolvedById = callerId;
        claim.ResolvedAt = now;
        // An internal note is stored only when it is not blank.
        if (Clean(input.InternalNote) is { } note)
        {
            db.Add(new VenueClaimNoteModel { ClaimId = claim.Id, AuthorId = callerId, Text = note, CreatedAt = now });
        }
        await db.SaveChangesAsync(cancellationToken);
        return new(Claim: claim, OwnershipTransferred: previousOwnerId != null, PreviousOwnerId: previousOwnerId, RemovedRepresentativeIds: removed);
    }

    /// <summary>
    /// Notes come back untracked, oldest first, each with its author.
    /// </summary>
    public async Task<IReadOnlyList<VenueClaimNoteModel>> GetClaimNotesAsync(int claimId, CancellationToken cancellationToken = default) =>
        await Notes().Where(n => n.ClaimId == claimId).ToListAsync(cancellationToken);

    /// <summary>
    /// Returns null when the claim does not exist. After saving, the author is loaded onto the
    /// tracked note, so the returned note looks like those from GetClaimNotesAsync.
    /// </summary>
    public async Task<VenueClaimNoteModel?> AddClaimNoteAsync(int claimId, string text, int authorId, CancellationToken cancellationToken = default)
    {
        if (!await Claims.AnyAsync(c => c.Id == claimId, cancellationToken))
        {
            return null;
        }
        var note = new VenueClaimNoteModel { ClaimId = claimId, AuthorId = authorId, Text = text.Trim(), CreatedAt = Now };
        db.Add(note);
        await db.SaveChangesAsync(cancellationToken);
        await db.Entry(note).Reference(n => n.Author).LoadAsync(cancellationToken);
        return note;
    }

    public async Task<(VenueServiceError Error, IEnumerable<VenueRepresentativeModel> Reps)> GetRepresentativesAsync(int venueId, int callerId,
        CancellationToken cancellationToken = default)
    {
        var venue = await Venues.AsNoTracking().Include(v => v.Representatives).ThenInclude(r => r.Player).ThenInclude(p => p!.Images)
            .FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        if (venue is null)
        {
            return (VenueServiceError.NotFound, []);
        }
        // The stored role is only queried when the caller neither owns nor represents the venue.
        // Stored Admin and SupportAdmin roles both give access.
        if (!CanManage(venue, callerId, false) && await StoredRoleAsync(callerId, cancellationToken) == VenueGlobalRole.None)
        {
            return (VenueServiceError.Forbidden, []);
        }
        return (VenueServiceError.None, venue.Representatives.OrderBy(r => r.CreatedAt).ThenBy(r => r.PlayerId).ToList());
    }

    /// <summary>
    /// Only the owner or a caller with a global role may add a representative, because
    /// VenueForOwnerAsync ignores representative rows.
    /// </summary>
    public async Task<AddRepResult> AddRepresentativeAsync(int venueId, int playerId, VenueRepresentativePermissions permissions, int callerId,
        VenueGlobalRole role, CancellationToken cancellationToken = default)
    {
        var (error, venue) = await VenueForOwnerAsync(venueId, callerId, role, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return new(error);
        }
        var player = await db.Set<PlayerModel>().Include(p => p.Images).FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);
        if (player is null)
        {
            return new(VenueServiceError.PlayerNotFound);
        }
        if (venue!.OwnerUserId == playerId)
        {
            return new(VenueServiceError.RepresentativeIsOwner);
        }
        if (venue.Representatives.Any(r => r.PlayerId == playerId))
        {
            return new(VenueServiceError.RepresentativeAlreadyExists);
        }
        // The loaded player, with images, is attached so the returned representative carries it
        // without another query.
        var representative = new VenueRepresentativeModel { VenueId = venueId, PlayerId = playerId, Player = player, Permissions = permissions, CreatedAt = Now };
        db.Add(representative);
        await db.SaveChangesAsync(cancellationToken);
        return new(Representative: representative);
    }

    public async Task<VenueServiceError> UpdateRepresentativeAsync(int venueId, int playerId, VenueRepresentativePermissions permissions,
        int callerId, VenueGlobalRole role, CancellationToken cancellationToken = default)
    {
        var (error, venue) = await VenueForOwnerAsync(venueId, callerId, role, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return error;
        }
        if (venue!.Representatives.FirstOrDefault(r => r.PlayerId == playerId) is not { } representative)
        {
            return VenueServiceError.RepresentativeNotFound;
        }
        // The new flags replace the old ones entirely. The venue is tracked, so saving writes the
        // change.
        representative.Permissions = permissions;
        await db.SaveChangesAsync(cancellationToken);
        return VenueServiceError.None;
    }

    public async Task<VenueServiceError> RemoveRepresentativeAsync(int venueId, int playerId, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken = default)
    {
        // A representative may step down by themselves.
        var (error, venue) = await VenueForOwnerAsync(venueId, callerId, playerId == callerId ? VenueGlobalRole.Moderator : role, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return error;
        }
        if (venue!.Representatives.FirstOrDefault(r => r.PlayerId == playerId) is not { } representative)
        {
            return VenueServiceError.RepresentativeNotFound;
        }
        db.Remove(representative);
        await db.SaveChangesAsync(cancellationToken);
        return VenueServiceError.None;
    }

    /// <summary>
    /// Only the owner or a player with a stored Admin or SupportAdmin role may list the venue's
    /// pending representative claims. Representatives cannot.
    /// </summary>
    public async Task<(VenueServiceError Error, IEnumerable<VenueClaimModel> Claims)> GetRepresentativeClaimsAsync(int venueId, int callerId,
        CancellationToken cancellationToken = default)
    {
        var venue = await Venues.AsNoTracking().FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        if (venue is null)
        {
            return (VenueServiceError.NotFound, []);
        }
        if (venue.OwnerUserId != callerId && await StoredRoleAsync(callerId, cancellationToken) == VenueGlobalRole.None)
        {
            return (VenueServiceError.Forbidden, []);
        }
        var claims = await ClaimsWithClaimant()
            .Where(c => c.VenueId == venueId && c.Role == VenueClaimRole.Representative && c.Status == VenueClaimStatus.Pending)
            .OrderBy(c => c.CreatedAt).ThenBy(c => c.Id)
            .ToListAsync(cancellationToken);
        return (VenueServiceError.None, claims);
    }

    public async Task<ResolveRepClaimResult> ResolveRepresentativeClaimAsync(int venueId, int claimId, bool approve, string? userMessage,
        int callerId, VenueGlobalRole role, CancellationToken cancellationToken = default)
    {
        var (error, venue) = await VenueForOwnerAsync(venueId, callerId, role, cancellationToken);
        if (error != VenueServiceError.None)
        {
            return new(error);
        }
        // The claim must belong to this venue and be a representative claim. Otherwise the result
        // is ClaimNotFound, even when the id exists elsewhere.
        var claim = await ClaimsWithClaimant(tracking: true)
            .FirstOrDefaultAsync(c => c.Id == claimId && c.VenueId == venueId && c.Role == VenueClaimRole.Representative, cancellationToken);
        if (claim is null)
        {
            return new(VenueServiceError.ClaimNotFound);
        }
        if (claim.Status != VenueClaimStatus.Pending)
        {
            return new(VenueServiceError.ClaimAlreadyResolved);
        }
        var now = Now;
        if (approve)
        {
            // This returns before the status is set, so the claim stays pending.
            if (venue!.OwnerUserId == claim.UserId || venue.Representatives.Any(r => r.PlayerId == claim.UserId))
            {
                return new(VenueServiceError.RepresentativeAlreadyExists);
            }
            db.Add(new VenueRepresentativeModel { VenueId = venueId, PlayerId = claim.UserId, CreatedAt = now });
        }
        // Unlike ResolveClaimAsync, no reason code or message is required here, and no note is
        // written.
        claim.Status = approve ? VenueClaimStatus.Approved : VenueClaimStatus.Rejected;
        claim.UserMessage = Clean(userMessage);
        claim.ResolvedById = callerId;
        claim.ResolvedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        // The tracked venue is set on the claim after saving so the result carries it.
        claim.Venue = venue!;
        return new(Claim: claim);
    }

    /// <summary>The venue (tracked, with its representatives) when the caller is its owner or has a global role.</summary>
    private async Task<(VenueServiceError Error, VenueModel? Venue)> VenueForOwnerAsync(int venueId, int callerId, VenueGlobalRole role,
        CancellationToken cancellationToken)
    {
        var venue = await Venues.Include(v => v.Representatives).FirstOrDefaultAsync(v => v.Id == venueId, cancellationToken);
        if (venue is null)
        {
            return (VenueServiceError.NotFound, null);
        }
        // A global role always passes. Without one, the caller must have a positive id and be the
        // recorded owner.
        return role == VenueGlobalRole.None && (callerId <= 0 || venue.OwnerUserId != callerId) ? (VenueServiceError.Forbidden, null) : (VenueServiceError.None, venue);
    }

    /// <summary>The venue role that the player's stored account roles give, for the calls that are not handed one.</summary>
    private async Task<VenueGlobalRole> StoredRoleAsync(int playerId, CancellationToken cancellationToken)
    {
        var roles = await db.Set<PlayerRoleModel>().Where(r => r.PlayerId == playerId && playerId > 0).Select(r => r.Role).ToListAsync(cancellationToken);
        // Admin takes precedence over SupportAdmin. A player id of zero or below reads no rows and
        // gives None.
        return roles.Contains(Role.Admin) ? VenueGlobalRole.Admin : roles.Contains(Role.SupportAdmin) ? VenueGlobalRole.Moderator : VenueGlobalRole.None;
    }

    private IQueryable<VenueClaimModel> ClaimsWithClaimant(bool tracking = false)
    {
        // The claimant is loaded with hands and images in split queries. Tracking is only turned
        // on for callers that change the claim.
        var claims = Claims.Include(c => c.User).ThenInclude(u => u.Hands).Include(c => c.User).ThenInclude(u => u.Images).AsSplitQuery();
        return tracking ? claims : claims.AsNoTracking();
    }

    /// <summary>
    /// The CreatedAt then Id order here is what GetClaimGroupsAsync relies on to find the latest
    /// note.
    /// </summary>
    private IQueryable<VenueClaimNoteModel> Notes() =>
        db.Set<VenueClaimNoteModel>().AsNoTracking().Include(n => n.Author).OrderBy(n => n.CreatedAt).ThenBy(n => n.Id);

    /// <summary>
    /// Turns null, empty and whitespace-only text into null, and trims everything else.
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Y is taken as latitude and X as longitude, following the NetTopologySuite order, so a point
    /// at latitude 91 is rejected.
    /// </summary>
    private static bool IsValidPoint(Point point) => Math.Abs(point.Y) <= 90 && Math.Abs(point.X) <= 180;

    /// <summary>A point at 0,0 is what a request without coordinates gives.</summary>
    private static bool HasPoint(Point point) => point.X != 0 || point.Y != 0;

    /// <summary>Tables kept out of booking: none, or fewer than the venue has.</summary>
    private static bool IsValidRemainder(int reservedRemainder, int tablesCount) =>
        tablesCount >= 0 && reservedRemainder >= 0 && (reservedRemainder == 0 || reservedRemainder < tablesCount);
}
