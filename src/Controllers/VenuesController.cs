using System.Net;
using Microsoft.AspNetCore.Mvc;
using NetTopologySuite.Geometries;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.API.Models.Venues;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.IpGeo;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;
using ALDENO.Venues;
using ALDENO.DataProviders;
using Microsoft.AspNetCore.Authorization;

namespace ALDENO.API.Controllers;

/// <summary>
/// The venues, the places where table tennis tournaments are held and the players and tournaments themselves belong to one,
/// together with the availability and the bookings a venue offers.
/// </summary>
[Route("venues")]
[ApiController]
[Authorize]
public class VenuesController : AldenoControllerBase
{
    /// <summary>
    /// The smallest page size accepted.
    /// </summary>
    private const int MinPageSize = 1;

    /// <summary>
    /// The largest page size accepted.
    /// </summary>
    private const int MaxPageSize = 100;

    /// <summary>
    /// The administration.
    /// </summary>
    private readonly IVenueService _venueService;

    /// <summary>
    /// The tournament access.
    /// </summary>
    private readonly ITournamentRepository _tournamentRepository;

    /// <summary>
    /// The player access.
    /// </summary>
    private readonly IPlayerService _playerService;

    /// <summary>
    /// The e-mail notifications.
    /// </summary>
    private readonly IEmailService _emailService;

    /// <summary>
    /// The mail coalescing cooldown.
    /// </summary>
    private readonly IEmailCooldownService _emailCooldown;

    /// <summary>
    /// The database.
    /// </summary>
    private readonly IDbService _database;

    /// <summary>
    /// The Telegram bot.
    /// </summary>
    private readonly ITelegramBotClient _botClient;

    /// <summary>
    /// The logger.
    /// </summary>
    private readonly ILogger<VenuesController> _logger;

    /// <summary>
    /// The service-wide configuration: who the administrator is and which language their notifications are in.
    /// </summary>
    private readonly AldenoConfiguration _aldenoConfiguration;

    /// <summary>
    /// The source of the request's origin, used when the caller gives no location of their own.
    /// </summary>
    private readonly IIpGeoLocator _ipGeoLocator;

    /// <summary>
    /// Initializes a new instance of the <see cref="VenuesController"/> class.
    /// </summary>
    /// <param name="_venueService">The administration.</param>
    /// <param name="_tournamentRepository">The tournament access.</param>
    /// <param name="_playerService">The player access.</param>
    /// <param name="_emailService">The e-mail notifications.</param>
    /// <param name="_emailCooldown">The mail coalescing cooldown.</param>
    /// <param name="_database">The database.</param>
    /// <param name="_botClient">The Telegram bot.</param>
    /// <param name="_logger">The logger.</param>
    /// <param name="_aldenoConfiguration">The service-wide configuration.</param>
    /// <param name="_ipGeoLocator">The source of the request's origin.</param>
    public VenuesController(
        IVenueService _venueService,
        ITournamentRepository _tournamentRepository,
        IPlayerService _playerService,
        IEmailService _emailService,
        IEmailCooldownService _emailCooldown,
        IDbService _database,
        ITelegramBotClient _botClient,
        ILogger<VenuesController> _logger,
        AldenoConfiguration _aldenoConfiguration,
        IIpGeoLocator _ipGeoLocator)
        : base()
    {
        this._venueService = _venueService;
        this._tournamentRepository = _tournamentRepository;
        this._playerService = _playerService;
        this._emailService = _emailService;
        this._emailCooldown = _emailCooldown;
        this._database = _database;
        this._botClient = _botClient;
        this._logger = _logger;
        this._aldenoConfiguration = _aldenoConfiguration;
        this._ipGeoLocator = _ipGeoLocator;
    }

    /// <summary>
    /// Gets geo information precision in meters
    /// </summary>
    private int GeoPrecision { get => _aldenoConfiguration.GeoSearchPrecisionInMeters; }

    /// <summary>
    /// Converts the result of a batched <c>ComputeNextSlotsAsync</c> call to one entry of the venue's outgoing
    /// response. The result is absent for a venue the service returned no slot for.
    /// </summary>
    /// <param name="slots">The per-venue results, keyed by venue id.</param>
    /// <param name="venueId">The venue to look up.</param>
    /// <returns>The slot, or <c>null</c> when there is none for this venue.</returns>
    private static VenueNextSlot? ToNextSlot(IReadOnlyDictionary<int, VenueNextSlotResult> slots, int venueId)
    {
        if (!slots.TryGetValue(venueId, out var slot))
        {
            return null;
        }

        return new VenueNextSlot { HourUtc = slot.HourUtc, Free = slot.Free, WithinWindow = slot.WithinWindow };
    }

    /// <summary>
    /// Gets the venues matching the supplied criteria, measured from the caller's location when <paramref name="longitude" />
    /// and <paramref name="latitude" /> are supplied, or else from the location of the request's address.
    /// </summary>
    /// <param name="query">An optional search criteria — the venue's name or location.</param>
    /// <param name="mine"><c>true</c> to return only the venues the caller manages (the identity is taken from the request itself).</param>
    /// <param name="bookableOnly"><c>true</c> to return only the venues that take bookings.</param>
    /// <param name="longitude">The caller's longitude, in degrees; sent together with <paramref name="latitude"/>, used to calculate the distance of each venue from the caller.</param>
    /// <param name="latitude">The caller's latitude, in degrees; sent together with <paramref name="longitude"/>.</param>
    /// <param name="currentPage">An optional page <see cref="System.Int32" /> number; defaults to <code>1</code>.</param>
    /// <param name="pageSize">An optional number of items per page; defaults to <code>20</code>; maximum is <code>100</code>.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the matching venues and the pagination information.</returns>
    /// <response code="200">The operation was successful; the response body contains the list of the venues and the pagination information.</response>
    /// <remarks>
    /// When the origin is taken from the request's address, the venues' distances are left out. Each venue also carries the
    /// <see cref="VenueListItem.NextSlot"/> it is free at; every venue is checked in one batch.
    /// </remarks>
    /// <example>
    /// Get 10 first venues within the specified location (lat/long is an example):
    /// <code>
    /// GET api/venues?longitude=34.04893428&latitude=32.56437891&pageSize=10
    /// </code>
    /// </example>
    [HttpGet(Name = "GetVenues")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(VenuesPageResponse), 200)]
    public async Task<VenuesPageResponse> GetVenues(string? query = null, bool mine = false, bool bookableOnly = false,
        double? longitude = null, double? latitude = null, int currentPage = 1, int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // This may be the anonymous caller, since the endpoint allows anonymous access. The
        // service receives the id together with mine and decides what "mine" means without an
        // identity.
        var callerId = GetUserId();

        // Device coordinates win only when both are given; a lone longitude or latitude is
        // ignored, and the IP lookup is used as if neither were sent.
        VenuesOrigin? origin = null;
        if (longitude.HasValue && latitude.HasValue)
        {
            origin = new VenuesOrigin
            {
                Kind = VenuesOriginKind.Device,
                Latitude = latitude.Value,
                Longitude = longitude.Value,
            };
        }
        else
        {
            // Locate may yield nothing, for instance for an address it cannot place. The origin
            // then stays null and the search runs with no point, so no distance is measured.
            var ipLocation = _ipGeoLocator.Locate(HttpContext.Connection.RemoteIpAddress);
            if (ipLocation is not null)
            {
                origin = new VenuesOrigin
                {
                    Kind = VenuesOriginKind.Ip,
                    Latitude = ipLocation.Latitude,
                    Longitude = ipLocation.Longitude,
                    CountryCode = ipLocation.CountryCode,
                };
            }
        }

        // Geocoding.CreatePoint takes longitude first, then latitude, the same order as the X and
        // Y of a NetTopologySuite point.
        var coordinates = origin is not null ? Geocoding.CreatePoint(origin.Longitude, origin.Latitude) : null;

        // Out-of-range sizes are clamped rather than rejected: 0 becomes 1 and 500 becomes 100.
        // The page number is passed through unchecked.
        pageSize = Math.Clamp(pageSize, MinPageSize, MaxPageSize);

        PageInfo pageInfo = new PageInfo { CurrentPage = currentPage, PageSize = pageSize };

        var (items, page) = await _venueService.ListVenuesAsync(
            query,
            mine,
            bookableOnly,
            callerId,
            coordinates,
            pageInfo,
            cancellationToken);

        // Only an IP-derived origin loses its distances; the IP position is too coarse for a
        // per-venue distance to mean anything, while a device origin keeps them. The origin itself
        // is still returned so the client can see how the list was ordered.
        if (origin?.Kind == VenuesOriginKind.Ip)
        {
            items.ForEach(v => v.DistanceMeters = null);
        }

        // Slots are computed after paging, so only the venues on this page are checked. The whole
        // page goes in one batch call rather than one call per venue.
        var nextSlots = await _venueService.ComputeNextSlotsAsync(
            items,
            _aldenoConfiguration.VenueTravelBufferMinutes,
            _aldenoConfiguration.VenueSoonWindowHours,
            cancellationToken);

        return new VenuesPageResponse(
            items.Select(v => VenueListItem.From(v, GeoPrecision, ToNextSlot(nextSlots, v.Id))).ToList(),
            page,
            origin);
    }

    /// <summary>
    /// Gets the venues the authenticated player manages.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the managed venues, each with whether the caller can top up a player's wallet there.</returns>
    /// <response code="200">The operation was successful.</response>
    /// <example>
    /// <code>
    /// GET api/venues/managed
    /// </code>
    /// </example>
    [HttpGet("managed", Name = "GetManagedVenues")]
    [ProducesResponseType(typeof(List<ManagedVenueResponse>), 200)]
    public async Task<List<ManagedVenueResponse>> GetManagedVenues(CancellationToken cancellationToken = default)
    {
        var callerId = GetUserId();
        // The admin flag is read once and reused for every venue, so the top-up right is worked
        // out per venue without asking the request again.
        var isAdmin = IsAdmin();

        var managed = await _venueService.GetManagedVenuesAsync(callerId, cancellationToken);

        // CanTopUpWallet is a synchronous check on the already-loaded venue, so building the list
        // makes no further database calls.
        return managed.Select(m => ManagedVenueResponse.From(m, _venueService.CanTopUpWallet(m.Venue, callerId, isAdmin))).ToList();
    }

    /// <summary>
    /// Gets probable duplicates of a venue a caller is about to register, so they can match the entry to an existing venue
    /// instead of starting a second one.
    /// </summary>
    /// <param name="name">The name under which the venue is searched.</param>
    /// <param name="longitude">The longitude, in degrees, where the venue is; sent together with <paramref name="latitude"/>.</param>
    /// <param name="latitude">The latitude, in degrees, where the venue is; sent together with <paramref name="longitude"/>.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the probable duplicates.</returns>
    /// <response code="200">The operation was successful; the response is empty when the venue has no probable duplicates.</response>
    /// <remarks>
    /// Absent a name, the response is empty.
    /// </remarks>
    /// <example>
    /// <code>
    /// GET api/venues/duplicates?name=Club%20House&amp;longitude=34.04893428&amp;latitude=32.56437891
    /// </code>
    /// </example>
    [HttpGet("duplicates", Name = "GetDuplicates")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(List<VenueListItem>), 200)]
    public async Task<List<VenueListItem>> GetDuplicates(string? name = null, double? longitude = null, double? latitude = null, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only name returns an empty list straight away, even when
        // coordinates are sent, because duplicates are matched by name.
        if (string.IsNullOrWhiteSpace(name))
        {
            return [];
        }

        // Without both coordinates the duplicate search runs on the name alone.
        var coordinates = longitude.HasValue && latitude.HasValue ? Geocoding.CreatePoint(longitude.Value, latitude.Value) : null;

        var duplicates = await _venueService.FindNearDuplicatesAsync(name, coordinates, cancellationToken);

        // Duplicates carry no next-slot information, so no availability is computed here.
        return duplicates.Select(v => VenueListItem.From(v, GeoPrecision, null)).ToList();
    }

    /// <summary>
    /// Gets the venue under the given identifier.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="longitude">An optional longitude of the caller, in degrees; sent together with <paramref name="latitude"/> to work out how far the venue is.</param>
    /// <param name="latitude">An optional latitude of the caller, in degrees; sent together with <paramref name="longitude"/>.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the venue's card and the caller's standing in relation to it.</returns>
    /// <response code="200">The operation was successful.</response>
    /// <response code="404">The venue does not exist.</response>
    /// <example>
    /// Look up a venue with a specified identifier and get a <see cref="HttpStatusCode.NotFound" /> response when a venue with the specified identifier does not exist:
    /// <code>
    /// GET api/venues/{venueId}
    /// </code>
    /// </example>
    [HttpGet("{venueId}", Name = "GetVenue")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(VenueResponse), 200)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueResponse>> GetVenue(int venueId, double? longitude = null, double? latitude = null, CancellationToken cancellationToken = default)
    {
        var coordinates = longitude.HasValue && latitude.HasValue ? Geocoding.CreatePoint(longitude.Value, latitude.Value) : null;

        // setDistance asks for the distance from the caller. When coordinates is null, no point is
        // available to measure from.
        var venue = await _venueService.GetVenueAsync(venueId, locations: true, includeTournaments: true, coordinates, setDistance: true, cancellationToken);

        if (venue is null)
        {
            return Error(ErrorCode.VenueNotFound, $"Venue {venueId} not found.", StatusCodes.Status404NotFound);
        }

        // The claim status depends on the caller and may be absent for an anonymous one. It is
        // fetched only after the venue is known to exist.
        var claimStatus = await _venueService.GetMyClaimStatusAsync(venueId, GetUserId(), cancellationToken);

        return VenueResponse.From(venue, GeoPrecision, null, claimStatus, AccessFor(venue));
    }

    /// <summary>
    /// Gets the tournaments held in a venue.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="status">An optional status the tournaments are filtered by.</param>
    /// <param name="includeLadders">An optional flag indicating whether the ladders are returned as well.</param>
    /// <param name="currentPage">An optional page <see cref="System.Int32" /> number; defaults to <code>1</code>.</param>
    /// <param name="pageSize">An optional number of items per page; defaults to <code>20</code>; maximum is <code>100</code>.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the matching tournaments and the pagination information.</returns>
    /// <response code="200">The operation was successful.</response>
    [HttpGet("{venueId}/tournaments", Name = "GetVenueTournaments")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(ALDENO.API.Models.Tournaments.TournamentsPageResponse), 200)]
    public async Task<ALDENO.API.Models.Tournaments.TournamentsPageResponse> GetVenueTournaments(int venueId, TournamentStatus? status = null, bool includeLadders = false, int currentPage = 1, int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        // For an anonymous caller this is still passed as the draft owner, so drafts are hidden
        // unless this id owns them.
        var requesterId = GetUserId();

        pageSize = Math.Clamp(pageSize, MinPageSize, MaxPageSize);

        TournamentFilter filter = new TournamentFilter
        {
            VenueId = venueId,
            Status = status,
            ExcludeLadders = !includeLadders,
            ExcludeDraftsNotOwnedBy = requesterId,
        };

        PageInfo pageInfo = new PageInfo { CurrentPage = currentPage, PageSize = pageSize };

        var (tournaments, page) = await _tournamentRepository.GetTournamentsAsync(filter, pageInfo, null, cancellationToken);

        return new ALDENO.API.Models.Tournaments.TournamentsPageResponse(tournaments.Select(t => ALDENO.API.Models.Tournaments.TournamentListItem.From(t, requesterId, GeoPrecision)).ToList(), page);
    }

    /// <summary>
    /// Registers a new venue for the authenticated player — optionally together with a claim to it.
    /// </summary>
    /// <param name="request">The venue to register.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the new venue.</returns>
    /// <response code="201">The venue was registered.</response>
    /// <response code="400">The request is invalid.</response>
    /// <remarks>
    /// The administrator is told of the claim that came with the new venue, or, when there is none, of the new venue itself.
    /// </remarks>
    [HttpPost(Name = "CreateVenue")]
    [ProducesResponseType(typeof(VenueResponse), 201)]
    [ProducesResponseType(400)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueResponse>> CreateVenue(CreateVenueRequest request, CancellationToken cancellationToken = default)
    {
        var callerId = GetUserId();
        // Unlike the update, creation always builds a point, so both coordinates are required.
        var coordinates = Geocoding.CreatePoint(request.Longitude, request.Latitude);

        var input = new CreateVenueInput(request.Name, request.ShortName, coordinates, request.Place, request.OpeningHours, request.Phone, request.Telegram, request.Site,
            request.Description, request.TablesCount, request.PricePerHour, request.ReservedRemainder, request.AutoConfirmBookings, request.TimeZone,
            request.ClaimOwner, request.ClaimRole, request.ClaimContact, request.Source?.ToSource());
        // The global role decides what the caller may create; errors come back as a result and are
        // mapped to a response, not thrown.
        var result = await _venueService.CreateVenueAsync(input, callerId, GetVenueGlobalRole(), cancellationToken);

        if (!result.Ok)
        {
            return MapError(result.Error);
        }

        // Ok guarantees a venue, which is why the null-forgiving operator is used.
        var venue = result.Venue!;

        // Exactly one admin notice is sent: a claim notice when the new venue carries a claim
        // role, and a plain creation notice otherwise. Both notices swallow their own failures, so
        // the venue is still returned when notifying fails.
        if (venue.ClaimRole is { } claimRole)
        {
            await NotifyAdminOfClaimAsync(venue, callerId, claimRole, venue.ClaimContact, cancellationToken);
        }
        else
        {
            await NotifyAdminOfVenueCreatedAsync(venue, callerId, cancellationToken);
        }

        // The claim status is inferred from the request instead of being read back. A claimed new
        // venue is reported as Pending, and one without a claim has no status.
        var claimStatus = request.ClaimOwner ? VenueClaimStatus.Pending : (VenueClaimStatus?)null;
        var response = VenueResponse.From(venue, GeoPrecision, null, claimStatus, AccessFor(venue));

        return CreatedAtAction("GetVenue", new { venueId = response.Id }, response);
    }

    /// <summary>
    /// Updates the venue under the given identifier.
    /// </summary>
    /// <param name="venueId">The venue's identifier.</param>
    /// <param name="request">The data to update.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the updated venue.</returns>
    /// <response code="200">The venue was updated.</response>
    /// <response code="403">The caller has no right to edit the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpPatch("{venueId}", Name = "UpdateVenue")]
    [ProducesResponseType(typeof(VenueResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueResponse>> UpdateVenue(int venueId, UpdateVenueRequest request, CancellationToken cancellationToken = default)
    {
        var longitude = request.Longitude;
        var latitude = request.Latitude;
        // Coordinates change only when both are given. A lone latitude or longitude leaves the
        // location as it is, because the point passed is null.
        var coordinates = latitude.HasValue && longitude.HasValue ? Geocoding.CreatePoint(longitude.Value, latitude.Value) : null;

        var input = new UpdateVenueInput(request.Name, request.ShortName, coordinates, request.Place, request.OpeningHours, request.Phone, request.Telegram,
            request.Site, request.Description, request.TablesCount, request.PricePerHour, request.ReservedRemainder, request.AutoConfirmBookings, request.TimeZone);
        var callerId = GetUserId();
        var result = await _venueService.UpdateVenueAsync(venueId, input, callerId, GetVenueGlobalRole(), cancellationToken);

        if (!result.Ok)
        {
            return MapError(result.Error);
        }

        // The venue is reloaded after the update so the response shows the stored state. It can
        // still be missing if it was removed in between, and that returns 404.
        var venue = await _venueService.GetVenueAsync(venueId, locations: true, includeTournaments: true, null, setDistance: true, cancellationToken);

        if (venue is null)
        {
            return Error(ErrorCode.VenueNotFound, $"Venue {venueId} not found.", StatusCodes.Status404NotFound);
        }

        // The caller id read earlier is reused here so the claim status and the update refer to
        // the same caller.
        var claimStatus = await _venueService.GetMyClaimStatusAsync(venueId, callerId, cancellationToken);

        return VenueResponse.From(venue, GeoPrecision, null, claimStatus, AccessFor(venue));
    }

    /// <summary>
    /// Claims the venue under the given identifier for the authenticated player in the role asked for,
    /// rather than creating one anew.
    /// </summary>
    /// <param name="venueId">The venue's identifier.</param>
    /// <param name="request">The claim to submit.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the claimed venue.</returns>
    /// <response code="200">The claim was submitted.</response>
    /// <response code="404">The venue does not exist.</response>
    /// <response code="409">The claim cannot be submitted.</response>
    /// <remarks>
    /// A new claim is sent to the venue's owner when it is theirs to decide, and to the administrator otherwise.
    /// </remarks>
    [HttpPost("{venueId}/claim", Name = "ClaimVenue")]
    [ProducesResponseType(typeof(VenueResponse), 200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueResponse>> ClaimVenue(int venueId, ClaimVenueRequest request, CancellationToken cancellationToken = default)
    {
        var callerId = GetUserId();
        var result = await _venueService.ClaimAsync(venueId, callerId, request.Role, request.Contact, cancellationToken);

        if (!result.Ok)
        {
            return MapError(result.Error);
        }

        // The venue is loaded after the claim is stored, so the owner used for routing is the
        // current one.
        var venue = await _venueService.GetVenueAsync(venueId, locations: true, includeTournaments: true, null, setDistance: true, cancellationToken);

        if (venue is null)
        {
            return Error(ErrorCode.VenueNotFound, $"Venue {venueId} not found.", StatusCodes.Status404NotFound);
        }

        // A repeated claim the service already had sends no second notice, so resubmitting does
        // not spam the owner or the administrator.
        if (!result.AlreadyExisted)
        {
            // Routing depends on the requested role and on whether the venue has an owner. Whoever
            // the routing does not pick as the owner goes to the administrator.
            if (VenueClaimRouting.IsOwnerDecision(request.Role, venue.OwnerUserId))
            {
                await NotifyOwnerOfRepresentativeRequestAsync(venue, callerId, request, cancellationToken);
            }
            else
            {
                await NotifyAdminOfClaimAsync(venue, callerId, request.Role, request.Contact, cancellationToken);
            }
        }

        // The status is read again rather than assumed, because an existing claim may already be
        // past Pending.
        var claimStatus = await _venueService.GetMyClaimStatusAsync(venueId, callerId, cancellationToken);

        return VenueResponse.From(venue, GeoPrecision, null, claimStatus, AccessFor(venue));
    }

    /// <summary>
    /// Tells the administrator that someone claimed the venue, so they can vet it — by e-mail, unless one was sent lately, and by Telegram.
    /// </summary>
    /// <param name="venue">The venue the claim is for.</param>
    /// <param name="claimantId">The identifier of the asker.</param>
    /// <param name="claimRole">The role asked for.</param>
    /// <param name="contact">The asker's contact, as they gave it.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    private async Task NotifyAdminOfClaimAsync(VenueModel venue, int claimantId, VenueClaimRole claimRole, string? contact, CancellationToken cancellationToken)
    {
        // Every failure, including lookups, mail and Telegram, is logged as a warning and
        // swallowed, so a failed notice never undoes or fails the claim that triggered it.
        try
        {
            var claimant = await _playerService.GetPlayerAsync(claimantId, cancellationToken: cancellationToken);
            // The claimant may not resolve. The id then stands in for the name so the message can
            // still be sent.
            var claimantName = claimant?.ToString() ?? $"player #{claimantId}";
            var role = claimRole.ToString();

            // The cooldown is keyed by purpose and venue id. A burst of claims on one venue
            // produces at most one e-mail per cooldown period, but every claim still reaches
            // Telegram.
            if (_emailCooldown.TryConsume(EmailPurpose.VenueChat, venue.Id.ToString()))
            {
                await _emailService.InformVenueClaimSubmittedAsync(venue.Name, venue.Id, claimantName, role, contact);
            }

            // The message is sent as HTML, so every user-supplied value is HTML-encoded to keep
            // its markup from breaking the message or being interpreted. Numeric ids and the
            // configured page link are left as they are. The text follows the administrator's
            // configured language, not the caller's.
            await _botClient.SendMessage(new ChatId(_aldenoConfiguration.SuperAdmin!.Value), string.Format(
                Helper.GetTranslation(CultureInfoHelper.GetCultureInfo(_aldenoConfiguration.SuperAdminLanguageCode)).Telegram_VenueClaim_ToAdmin,
                WebUtility.HtmlEncode(venue.Name), venue.Id, WebUtility.HtmlEncode(claimantName), WebUtility.HtmlEncode(role), WebUtility.HtmlEncode(contact ?? "N/A"),
                _aldenoConfiguration.VenueClaimsModerationPageUrl(_aldenoConfiguration.SuperAdminLanguageCode)),
                ParseMode.Html, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to notify admin of venue claim for venue {VenueId}.", venue.Id);
        }
    }

    /// <summary>
    /// Tells the administrator that a player has registered a venue, so they can vet it — a venue with no claim attached.
    /// </summary>
    /// <param name="venue">The new venue.</param>
    /// <param name="creatorId">The identifier of the player who registered it.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    private async Task NotifyAdminOfVenueCreatedAsync(VenueModel venue, int creatorId, CancellationToken cancellationToken)
    {
        try
        {
            var creator = await _playerService.GetPlayerAsync(creatorId, cancellationToken: cancellationToken);

            // This notice has no e-mail and no cooldown; only Telegram is used. User-supplied
            // values are encoded for HTML parse mode, and a missing place shows "N/A".
            await _botClient.SendMessage(new ChatId(_aldenoConfiguration.SuperAdmin!.Value), string.Format(
                Helper.GetTranslation(CultureInfoHelper.GetCultureInfo(_aldenoConfiguration.SuperAdminLanguageCode)).Telegram_VenueCreated_ToAdmin,
                WebUtility.HtmlEncode(venue.Name), venue.Id, WebUtility.HtmlEncode(venue.Place ?? "N/A"), WebUtility.HtmlEncode(creator?.ToString() ?? $"player #{creatorId}"),
                _aldenoConfiguration.VenueConsolePageUrl(venue.Id, _aldenoConfiguration.SuperAdminLanguageCode)),
                ParseMode.Html, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to notify admin of new venue {VenueId}.", venue.Id);
        }
    }

    /// <summary>
    /// Tells the venue's owner that a player asked to be its representative, so they can decide.
    /// </summary>
    /// <param name="venue">The venue.</param>
    /// <param name="claimantId">The identifier of the asker.</param>
    /// <param name="request">The claim, as given — its contact is the asker's own.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    private async Task NotifyOwnerOfRepresentativeRequestAsync(VenueModel venue, int claimantId, ClaimVenueRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // This is reached only when the routing made the owner the decider, which needs an
            // owner id, so the id is assumed present. Were it not, the exception is caught below
            // and logged like any other failure.
            var owner = await _playerService.GetPlayerAsync(venue.OwnerUserId!.Value, cancellationToken: cancellationToken);

            // The owner is told only through a private Telegram chat, and only when they have one
            // and allow private messages. Otherwise the request is dropped silently, without any
            // fallback to the administrator.
            if (owner?.TelegramUserId is not { } chatId || !owner.IsPMAllowed)
            {
                return;
            }

            // The claimant is looked up only after the owner is known to be reachable, which saves
            // the lookup when no message will be sent.
            var claimant = await _playerService.GetPlayerAsync(claimantId, cancellationToken: cancellationToken);

            // The text uses the owner's own translation, not the administrator's language.
            var message = string.Format(owner.GetTranslation().Telegram_VenueClaim_ToOwner,
                WebUtility.HtmlEncode(venue.Name), WebUtility.HtmlEncode(claimant?.ToString() ?? $"player #{claimantId}"), WebUtility.HtmlEncode(request.Contact ?? "N/A"));

            await _botClient.SafeRespondPersonalMessage(_logger, _database, chatId, message, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to notify the owner of venue {VenueId} about a representative request.", venue.Id);
        }
    }

    /// <summary>
    /// Gets what the authenticated player may do with the venue — administer it, and top up a player's wallet.
    /// </summary>
    /// <param name="venue">The venue.</param>
    /// <returns>The player's access to the venue.</returns>
    private VenueCallerAccess AccessFor(VenueModel venue)
    {
        // Access is worked out for the current request's caller, so the same venue can show
        // different rights to different callers.
        var callerId = GetUserId();
        var isAdmin = IsAdmin();

        return new VenueCallerAccess(_venueService.CanManage(venue, callerId, isAdmin), _venueService.CanTopUpWallet(venue, callerId, isAdmin));
    }

    /// <summary>
    /// Gets the availability of the venue's tables on the given day.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="date">An optional day the slots are checked in; defaults to today in UTC.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the venue and its slots in that day.</returns>
    /// <response code="200">The operation was successful.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpGet("{venueId}/availability", Name = "GetAvailability")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(VenueAvailabilityResponse), 200)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueAvailabilityResponse>> GetAvailability(int venueId, [FromQuery] DateOnly? date = null,
        CancellationToken cancellationToken = default)
    {
        // The default day is today in UTC, not in the venue's time zone, so near midnight it can
        // be a day off from the venue's local date.
        var day = date ?? DateOnly.FromDateTime(DateTime.UtcNow);

        // The venue's existence is checked through the availability call. Its error is mapped
        // first, so the venue load below runs only for a venue already found.
        var (error, slots) = await _venueService.GetAvailabilityAsync(venueId, day, cancellationToken);

        if (error != VenueServiceError.None)
        {
            return MapError(error);
        }

        // This second load reads only the counts. If the venue disappeared in between, the counts
        // fall back to zero instead of failing the request.
        var venue = await _venueService.GetVenueAsync(venueId, locations: false, includeTournaments: false, null, setDistance: false, cancellationToken);

        return new VenueAvailabilityResponse
        {
            VenueId = venueId,
            Date = day,
            TablesCount = venue?.TablesCount ?? 0,
            ReservedRemainder = venue?.ReservedRemainder ?? 0,
            Slots = slots.Select(VenueSlotResponse.From).ToList(),
        };
    }

    /// <summary>
    /// Books the authenticated player a range at the venue.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="request">The range to book.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the bookings made.</returns>
    /// <response code="200">The booking was made.</response>
    /// <response code="400">The request is invalid.</response>
    /// <response code="404">The venue does not exist.</response>
    /// <response code="409">The range cannot be booked.</response>
    [HttpPost("{venueId}/bookings", Name = "CreateBooking")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), 200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<List<VenueBookingResponse>>> CreateBooking(int venueId, CreateBookingRequest request, CancellationToken cancellationToken = default)
    {
        // The player is always the caller; a booking cannot be made for someone else through this
        // endpoint. From, To and Quantity are checked by the service.
        var result = await _venueService.BookAsync(venueId, GetUserId(), request.From, request.To, request.Quantity, cancellationToken);

        if (!result.Ok)
        {
            return MapError(result.Error);
        }

        // A successful result always carries bookings.
        return result.Bookings!.Select(VenueBookingResponse.From).ToList();
    }

    /// <summary>
    /// Gets the authenticated player's bookings at the venue.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the player's bookings there.</returns>
    /// <response code="200">The operation was successful.</response>
    [HttpGet("{venueId}/bookings", Name = "GetMyBookings")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), 200)]
    public async Task<List<VenueBookingResponse>> GetMyBookings(int venueId, CancellationToken cancellationToken = default)
    {
        // No error path exists here. An unknown venue yields whatever the service returns,
        // presumably an empty list, rather than a 404.
        var bookings = await _venueService.GetPlayerBookingsAsync(venueId, GetUserId(), cancellationToken);

        return bookings.Select(VenueBookingResponse.From).ToList();
    }

    /// <summary>
    /// Gets all the bookings at the venue — its administration view.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing all the bookings, each of them naming its player.</returns>
    /// <response code="200">The operation was successful.</response>
    /// <response code="403">The caller is not entitled to administer the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpGet("{venueId}/venue-bookings", Name = "GetVenueBookings")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<List<VenueBookingResponse>>> GetVenueBookings(int venueId, CancellationToken cancellationToken = default)
    {
        // The right to see every booking is checked by the service from the caller id and the
        // admin flag.
        var (error, bookings) = await _venueService.GetVenueBookingsAsync(venueId, GetUserId(), IsAdmin(), cancellationToken);

        if (error != VenueServiceError.None)
        {
            return MapError(error);
        }

        // The player-naming projection is used only in this administration view. The player's own
        // list uses the plain one.
        return bookings!.Select(VenueBookingResponse.FromWithPlayer).ToList();
    }

    /// <summary>
    /// Gets the authenticated player's wallet at the venue.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the player's wallet and its transactions.</returns>
    /// <response code="200">The operation was successful.</response>
    [HttpGet("{venueId}/wallet", Name = "GetWallet")]
    [ProducesResponseType(typeof(VenueWalletResponse), 200)]
    public async Task<VenueWalletResponse> GetWallet(int venueId, CancellationToken cancellationToken = default)
    {
        var callerId = GetUserId();

        // Balance and entries are read in two separate calls, so a top-up landing between them can
        // make the two disagree.
        var balance = await _venueService.GetBalanceAsync(venueId, callerId, cancellationToken);
        var wallet = await _venueService.GetWalletEntriesAsync(venueId, callerId, cancellationToken);

        return VenueWalletResponse.From(venueId, callerId, balance, wallet);
    }

    /// <summary>
    /// Tops up a player's wallet at the venue.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="request">The player, the amount of the top-up and the request it answers.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <response code="204">The wallet was topped up.</response>
    /// <response code="403">The caller may not top up wallets at the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpPost("{venueId}/wallet/topup", Name = "TopUp")]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<IActionResult> TopUp(int venueId, TopUpRequest request, CancellationToken cancellationToken = default)
    {
        // RequestId is passed along with the top-up; the recipient comes from the request, while
        // the acting manager is always the caller.
        var error = await _venueService.TopUpAsync(venueId, request.PlayerId, request.Amount, GetUserId(), IsAdmin(), request.RequestId, cancellationToken);

        return error == VenueServiceError.None ? NoContent() : MapError(error);
    }

    /// <summary>
    /// Blocks a range at the venue, optionally announcing it on the venue's board.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="request">The range to block, why, and whether to say so on the venue's board.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the bookings affected by the block.</returns>
    /// <response code="200">The range is blocked.</response>
    /// <response code="403">The caller may not administer the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpPost("{venueId}/blocks", Name = "BlockRange")]
    [ProducesResponseType(typeof(List<VenueBookingResponse>), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<List<VenueBookingResponse>>> BlockRange(int venueId, BlockRangeRequest request, CancellationToken cancellationToken = default)
    {
        // The returned bookings are the ones the block affects. Whether they are cancelled, and
        // whether the announcement is posted, is decided by the service.
        var (error, bookings) = await _venueService.BlockRangeAsync(venueId, request.From, request.To, request.Reason, request.PublishAnnouncement, GetUserId(), IsAdmin(), cancellationToken);

        if (error != VenueServiceError.None)
        {
            return MapError(error);
        }

        return bookings!.Select(VenueBookingResponse.From).ToList();
    }

    /// <summary>
    /// Removes a block from the venue under the given identifier.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="blockId">The identifier of the block.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <response code="204">The block is removed.</response>
    /// <response code="403">The caller may not administer the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpDelete("{venueId}/blocks/{blockId}", Name = "Unblock")]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<IActionResult> Unblock(int venueId, int blockId, CancellationToken cancellationToken = default)
    {
        var error = await _venueService.UnblockAsync(venueId, blockId, GetUserId(), IsAdmin(), cancellationToken);

        return error == VenueServiceError.None ? NoContent() : MapError(error);
    }

    /// <summary>
    /// Gets the announcements on the venue's board.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the venue's announcements.</returns>
    /// <response code="200">The operation was successful.</response>
    [HttpGet("{venueId}/announcements", Name = "GetAnnouncements")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(List<VenueAnnouncementResponse>), 200)]
    public async Task<List<VenueAnnouncementResponse>> GetAnnouncements(int venueId, CancellationToken cancellationToken = default)
    {
        var announcements = await _venueService.GetAnnouncementsAsync(venueId, cancellationToken);

        return announcements.Select(VenueAnnouncementResponse.From).ToList();
    }

    /// <summary>
    /// Adds an announcement to the venue's board.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="request">The announcement — its kind, the title and the text, the range it is current within, and whether it is pinned.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A response containing the saved announcement.</returns>
    /// <response code="200">The announcement is on the board.</response>
    /// <response code="403">The caller may not administer the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpPost("{venueId}/announcements", Name = "CreateAnnouncement")]
    [ProducesResponseType(typeof(VenueAnnouncementResponse), 200)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<ActionResult<VenueAnnouncementResponse>> CreateAnnouncement(int venueId, CreateAnnouncementRequest request, CancellationToken cancellationToken = default)
    {
        var (error, announcement) = await _venueService.AddAnnouncementAsync(venueId, request.Kind, request.Title, request.Text, request.From, request.To, request.IsPinned,
            GetUserId(), IsAdmin(), cancellationToken);

        if (error != VenueServiceError.None)
        {
            return MapError(error);
        }

        return VenueAnnouncementResponse.From(announcement!);
    }

    /// <summary>
    /// Removes an announcement from the venue's board.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="announcementId">The identifier of the announcement.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <response code="204">The announcement is removed.</response>
    /// <response code="403">The caller may not administer the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpDelete("{venueId}/announcements/{announcementId}", Name = "RemoveAnnouncement")]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<IActionResult> RemoveAnnouncement(int venueId, int announcementId, CancellationToken cancellationToken = default)
    {
        var error = await _venueService.RemoveAnnouncementAsync(venueId, announcementId, GetUserId(), IsAdmin(), cancellationToken);

        return error == VenueServiceError.None ? NoContent() : MapError(error);
    }

    /// <summary>
    /// Links the Telegram chat the venue runs its board in, as well as the thread inside a forum when there is one.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="request">The chat — and, when its board lives in one, the forum's thread.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <response code="204">The venue's board is linked to the chat.</response>
    /// <response code="403">The caller may not administer the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpPost("{venueId}/chat-link", Name = "LinkChat")]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<IActionResult> LinkChat(int venueId, LinkChatRequest request, CancellationToken cancellationToken = default)
    {
        // Chat linking checks the global venue role, like create and update, instead of the admin
        // flag used by the other management endpoints. ThreadId is optional, for forum threads.
        var error = await _venueService.LinkChatAsync(venueId, request.ChatId, request.ThreadId, GetUserId(), GetVenueGlobalRole(), cancellationToken);

        return error == VenueServiceError.None ? NoContent() : MapError(error);
    }

    /// <summary>
    /// Unlinks the Telegram chat the venue runs its board in.
    /// </summary>
    /// <param name="venueId">The identifier of the venue.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <response code="204">The venue's board is unlinked from the chat.</response>
    /// <response code="403">The caller may not administer the venue.</response>
    /// <response code="404">The venue does not exist.</response>
    [HttpDelete("{venueId}/chat-link", Name = "UnlinkChat")]
    [ProducesResponseType(204)]
    [ProducesResponseType(403)]
    [ProducesResponseType(404)]
    [ProducesErrorResponseType(typeof(ErrorResponse))]
    public async Task<IActionResult> UnlinkChat(int venueId, CancellationToken cancellationToken = default)
    {
        var error = await _venueService.UnlinkChatAsync(venueId, GetUserId(), GetVenueGlobalRole(), cancellationToken);

        return error == VenueServiceError.None ? NoContent() : MapError(error);
    }
}
