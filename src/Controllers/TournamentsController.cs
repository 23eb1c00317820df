using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ALDENO.API.Models.Tournaments;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Types.ApiResponses;
using ALDENO.Tournaments;
using ALDENO.Tournaments.Calendar;
using ALDENO.Tournaments.Rttf;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using ALDENO.Translations;
using ALDENO.Configuration;
using ALDENO.Services;
using NetTopologySuite.Geometries;
using TournamentStandingEntry = ALDENO.API.Models.Tournaments.TournamentStandingEntry;

namespace ALDENO.API.Controllers;

[Route("tournaments")]
[ApiController]
[Authorize]
public partial class TournamentsController( ITournamentRepository _tournamentRepository, IPlayerRepository _playerRepository, ITournamentCalculator _calculator, ITournamentService _tournamentService, ITournamentParticipationTokenService _participationTokenService, IRttfExportService _rttfExportService, AldenoConfiguration _aldenoConfiguration, Cache.ITournamentReadCache _readCache, TimeProvider _timeProvider ) : AldenoControllerBase
{
    private const int MinPageSize = 1;
    private const int MaxPageSize = 100;

    /// <summary>
    /// Whether the player manages the tournament; an administrator always does.
    /// </summary>
    private bool CanManage( DataProviders.Models.TournamentModel tournament, int playerId )
        => IsAdmin() || ( tournament?.IsManagedBy( playerId ) == true );

    /// <summary>
    /// The participants' RTTF details are shown to the tournament's managers and to a player with a confirmed, active spot in it.
    /// </summary>
    private bool MaySeeParticipantRttfPii( DataProviders.Models.TournamentModel tournament, int callerId )
        => callerId != 0 && tournament is not null && ( CanManage( tournament, callerId ) || tournament.Participants.Any( p => p.PlayerId == callerId && p.Confirmed && p.IsActive ) );

    /// <summary>
    /// True when the filter could match a running tournament: no status filter, or InProgress among the listed ones.
    /// </summary>
    private static bool MayContainActive( ALDENO.Types.TournamentStatus? status, ALDENO.Types.TournamentStatus[] statuses )
    {
        // A null array and an empty array both mean the caller did not filter by status.
        bool filtersByStatus = status.HasValue || ( statuses is not null && statuses.Length > 0 );

        // With no status filter every status can match, including InProgress; otherwise InProgress must be the
        // single status or one of the listed ones. An empty statuses array counts as no filter.
        return !filtersByStatus || status == ALDENO.Types.TournamentStatus.InProgress || ( statuses is not null && statuses.Contains( ALDENO.Types.TournamentStatus.InProgress ) );
    }

    /// <summary>
    /// The public tournaments board, filtered server-side and paged, read through the tournament read cache.
    /// </summary>
    [HttpGet( Name = "GetTournaments" )]
    [AllowAnonymous]
    [ProducesResponseType( typeof( TournamentsPageResponse ), 200 )]
    public async Task<TournamentsPageResponse> GetTournaments(ALDENO.Types.TournamentStatus? status = null, [FromQuery] ALDENO.Types.TournamentStatus[] statuses = null, ALDENO.Types.TournamentType? tournamentType = null, ALDENO.Types.TournamentAccess? access = null, int? chatId = null, bool mine = false, bool hideExpired = false, bool hideEmptyCancelled = false, bool freeSeatsOnly = false, bool includeLadders = false, double? longitude = null, double? latitude = null, int currentPage = 1, int pageSize = DefaultPageSize, CancellationToken cancellationToken = default )
    => await _readCache.GetOrBuildListPageAsync(
        // The caller is part of the key: drafts, "mine" and the list cards depend on who asks.
        Cache.TournamentFeedIndex.QueryKeyFor( DateTime.UtcNow, status, statuses, tournamentType, access, chatId, mine, hideExpired, hideEmptyCancelled, freeSeatsOnly, includeLadders, longitude, latitude, GetUserId() ),
        currentPage,
        pageSize,
        MayContainActive( status, statuses ),    
        build: async ( page, size ) =>
               {
                   // The page and size the cache hands to the builder are passed on, not the raw
                   // query values, so the cache decides paging and any clamping. The filter, the
                   // search point and the list cards are built by GetAsync.
                   var built = await GetAsync( longitude, latitude, size, status, statuses, tournamentType, includeLadders, access, chatId, mine, hideExpired, hideEmptyCancelled, freeSeatsOnly, page, cancellationToken );

                   // The build time is returned as the moment after which the page may change, so
                   // the cache measures staleness from when the data was read.
                   return ( built.Items, built.PageInfo.TotalCount ?? 0, MayChangeAfter: DateTime.UtcNow );
               } );

    /// <summary>
    /// A single tournament (matches, participants, schema), read through the tournament read cache; on request also the distance
    /// from the given point, the queue of a running tournament and the standings.
    /// </summary>
    [HttpGet("{tournamentId}", Name = "GetTournament" )]
    [AllowAnonymous]
    [ProducesResponseType( typeof( TournamentResponse ), 200 )]
    [ProducesResponseType( 404 )]
    public async Task<IActionResult> GetTournament(int tournamentId, double? longitude = null, double? latitude = null, bool includeQueue = false, bool includeStandings = false, bool includeLadders = false, CancellationToken cancellationToken = default )
    {
        Point searchFrom = ( longitude.HasValue && latitude.HasValue ) ? Geocoding.CreatePoint( longitude.Value, latitude.Value ) : null;
        // The cached entry is keyed by tournament id and the include flags; the loader always
        // passes a null search point, so a cached tournament never carries a caller-specific
        // distance and the distance is fetched separately below.
        var tournament = await _readCache.GetOrLoadAsync( tournamentId, Cache.TournamentIncludeFlags.Participants | Cache.TournamentIncludeFlags.Matches | Cache.TournamentIncludeFlags.Schema, () => _tournamentRepository.GetTournamentAsync( tournamentId, includeParticipants: true, includeMatches: true, includeSchema: true, searchFrom: null, cancellationToken) );

        // A ladder is reported as not found unless the caller asks for ladders, so ladders stay
        // hidden from the ordinary tournament page.
        if ( tournament is null || ( !includeLadders && tournament.TournamentType == ALDENO.Types.TournamentType.Ladder ) )
            return Error( ErrorCode.NoSuchTournament, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound );

        // The distance is only queried when both coordinates were given; it is a separate
        // repository call and is not cached.
        double? searchDistance = ( searchFrom is not null ) ? await _tournamentRepository.GetTournamentDistanceAsync( tournamentId, searchFrom, cancellationToken) : null;
        int searchPrecision = _aldenoConfiguration.GeoSearchPrecisionInMeters;

        int callerId = GetUserId();
        // An anonymous caller gets id 0 here, which never qualifies for the participants' RTTF
        // details.
        bool seeRttfPii = MaySeeParticipantRttfPii( tournament, callerId );

        // A queue is only built for a running tournament; for any other status it is null even when
        // requested.
        TournamentQueueResponse queue = includeQueue && tournament.Status == ALDENO.Types.TournamentStatus.InProgress
            ? TournamentQueueResponse.From( tournament, _timeProvider.GetUtcNow().UtcDateTime )
            : null;

        // Standings are shown for running and finished tournaments, and for a cancelled one only if at
        // least one match exists; otherwise the calculator would have nothing to rank.
        bool standingsReady = tournament.Status is ALDENO.Types.TournamentStatus.InProgress or ALDENO.Types.TournamentStatus.Finished
            || ( tournament.Status == ALDENO.Types.TournamentStatus.Cancelled && tournament.Matches.Count > 0 );

        List<TournamentStandingEntry> standings = null;
        if ( includeStandings && standingsReady )
            standings = new TournamentStandingsCalculator().Calculate( tournament )
                                                           .Select( TournamentStandingEntry.From )
                                                           .ToList();

        // The year and freshness time come from the injected time provider so tests can fix the
        // clock, unlike the list endpoint which reads the system clock.
        return Ok( TournamentResponse.From( tournament, searchPrecision, seeRttfPii, currentYear: _timeProvider.GetUtcNow().Year, callerId, IsAdmin(), queue, standings, searchDistance,
                                            canManage: CanManage( tournament, callerId ), now: _timeProvider.GetUtcNow().UtcDateTime ) );
    }

    /// <summary>
    /// The tournament's matches in schedule order, with the matches carried over from an earlier stage marked.
    /// </summary>
    [HttpGet( "{tournamentId}/matches", Name = "GetMatches" )]
    [AllowAnonymous]
    [ProducesResponseType( typeof( List<TournamentMatchResponse> ), 200 )]
    [ProducesResponseType( 404 )]
    public async Task<IActionResult> GetMatches(int tournamentId, CancellationToken cancellationToken = default )
    {
        var tournament = await _readCache.GetOrLoadAsync( tournamentId, Cache.TournamentIncludeFlags.Participants | Cache.TournamentIncludeFlags.Matches, () => _tournamentRepository.GetTournamentAsync( tournamentId, includeParticipants: true, includeMatches: true, includeSchema: false, searchFrom: null, cancellationToken) );

        if ( tournament is null )
            return Error( ErrorCode.NoSuchTournament, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound );

        // Carry-over pairs are stored with the smaller participant id first, so each match's pair
        // is normalised the same way before the lookup.
        var carryOverPairs = Tournaments.Schedulers.SecondStageBuilder.CarryOverPairs( tournament );

        return Ok( TournamentScheduleOrder.OrderForSchedule( tournament.Matches )
                                          .Select( m =>
                                          {
                                              var response = TournamentMatchResponse.From( m );
                                              // A match missing either participant cannot be a
                                              // carried-over pairing and is left unmarked.
                                              if ( carryOverPairs.Count > 0 && m.Participant1Id.HasValue && m.Participant2Id.HasValue
                                                   && carryOverPairs.Contains( m.Participant1Id.Value < m.Participant2Id.Value
                                                                                   ? (m.Participant1Id.Value, m.Participant2Id.Value)
                                                                                   : (m.Participant2Id.Value, m.Participant1Id.Value) ) )
                                                  response.IsCarryOver = true;
                                              return response;
                                          } )
                                          .ToList() );
    }

    /// <summary>
    /// Who is playing, who is coming and what is queued in the tournament.
    /// </summary>
    [HttpGet("{tournamentId}/queue", Name = "GetQueue" )]
    [AllowAnonymous]
    [ProducesResponseType( typeof( TournamentQueueResponse ), 200 )]
    [ProducesResponseType( 404 )]
    public async Task<IActionResult> GetQueue(int tournamentId, CancellationToken cancellationToken = default )
    {
        // The queue reads straight from the repository, bypassing the read cache, so it reflects
        // the current state of play.
        var tournament = await _tournamentRepository.GetTournamentAsync( tournamentId, includeParticipants: true, includeMatches: true, includeSchema: false, searchFrom: null, cancellationToken);

        if ( tournament is null )
            return Error( ErrorCode.NoSuchTournament, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound );

        return Ok( TournamentQueueResponse.From( tournament, _timeProvider.GetUtcNow().UtcDateTime ) );
    }

    /// <summary>
    /// The tournament's participants, read through the tournament read cache.
    /// </summary>
    [HttpGet("{tournamentId}/participants", Name = "GetParticipants" )]
    [AllowAnonymous]
    [ProducesResponseType( typeof( List<ParticipantResponse> ), 200 )]
    public async Task<List<ParticipantResponse>> GetParticipants(int tournamentId, CancellationToken cancellationToken = default )
    {
        // A missing tournament is not turned into a 404 here; whatever the response mapper does
        // with null is returned.
        var tournament = await _readCache.GetOrLoadAsync( tournamentId, Cache.TournamentIncludeFlags.Participants, () => _tournamentRepository.GetTournamentAsync( tournamentId, includeParticipants: true, includeMatches: false, includeSchema: false, searchFrom: null, cancellationToken) );

        return ParticipantResponse.From( tournament );
    }

    /// <summary>
    /// The standings of a tournament, calculated on demand.
    /// </summary>
    [HttpGet( "{tournamentId}/standings", Name = "GetStandings" )]
    [AllowAnonymous]
    [ProducesResponseType( typeof( List<TournamentStandingEntry> ), 200 )]
    [ProducesResponseType( 404 )]
    public async Task<IActionResult> GetStandings(int tournamentId, CancellationToken cancellationToken = default )
    {
        // Only existence is checked first so an unknown id returns 404 instead of an empty
        // standings list.
        var exists = await _tournamentRepository.GetTournamentAsync( tournamentId, includeParticipants: false, cancellationToken: cancellationToken );

        if ( exists is null )
            return Error( ErrorCode.NoSuchTournament, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound );

        var standings = await _tournamentRepository.CalculateStandingsAsync(tournamentId, cancellationToken );

        return Ok(standings.Select( s =>TournamentStandingEntry.From( s )).ToList());
    }

    /// <summary>
    /// Exports a finished tournament's match record as an RTTF tournament report in XML. Organizer or an admin only.
    /// </summary>
    [HttpGet( "{tournamentId}/rttf-export", Name = "ExportRttf" )]
    [ProducesResponseType( typeof( FileContentResult ), 200 )]
    [ProducesResponseType( 400 )]
    [ProducesResponseType( 403 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 409 )]
    public async Task<IActionResult> ExportRttf(int tournamentId, CancellationToken cancellationToken = default )
    {
        int requesterId = GetUserId();

        var tournament = await _tournamentRepository.GetTournamentAsync( tournamentId, includeParticipants: true, includeMatches: true, includeSchema: false, searchFrom: null, cancellationToken);

        if ( tournament is null )
            return Error( ErrorCode.NoSuchTournament, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound );

        // The permission check comes after the existence check, so an unknown id gives 404 to
        // anyone before 403 is considered.
        if ( !CanManage( tournament, requesterId ) )
            return Error( ErrorCode.MalformedTournament, "Only the organizer, a co-organizer, or an admin can export to RTTF.", StatusCodes.Status403Forbidden );

        if ( tournament.TournamentType == ALDENO.Types.TournamentType.Ladder )
            return Error( ErrorCode.IncorrectOperation, "A ladder has no protocol to export to RTTF.", StatusCodes.Status400BadRequest );

        // Only a finished tournament is exported; a running or cancelled one gets 409 since its record
        // is not final.
        if ( tournament.Status != ALDENO.Types.TournamentStatus.Finished )
            return Error( ErrorCode.TournamentNotReadyToStart, "Only a finished tournament can be exported to RTTF.", StatusCodes.Status409Conflict );

        if ( tournament.Schema is null )
            return Error( ErrorCode.TournamentNotReadyToStart, "Tournament has no finalized schema to export.", StatusCodes.Status409Conflict );
        string xml;
        try
        {
            // Export failures for a tournament whose data cannot form a report are turned into 400
            // with the service's message; other exceptions propagate.
            xml = _rttfExportService.Export( tournament );
        }
        catch ( RttfExportException ex )
        {
            return Error( ErrorCode.IncorrectOperation, ex.Message, StatusCodes.Status400BadRequest );
        }

        // The XML is sent as UTF-8 bytes with a .rttf file name.
        return File( Encoding.UTF8.GetBytes( xml ), "application/xml", $"tournament-{tournamentId}.rttf" );
    }

    /// <summary>
    /// The tournament as a calendar event, in the caller's language.
    /// </summary>
    [HttpGet( "{tournamentId}/calendar", Name = "GetTournamentCalendar" )]
    [ProducesResponseType( typeof( TournamentCalendarResponse ), 200 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 409 )]
    public async Task<IActionResult> GetTournamentCalendar(int tournamentId, [FromQuery] string lang = null, CancellationToken cancellationToken = default )
    {
        var (calendarEvent, error) = await BuildCalendarEventAsync( tournamentId, lang, cancellationToken );

        return error ?? Ok( TournamentCalendarResponse.From( calendarEvent ) );
    }

    /// <summary>
    /// The tournament as an iCalendar download; 'alarms' picks display or audio reminders (default: display), or gives up to 3
    /// comma-separated reminder times in minutes before the start, 0–1440 (e.g. 60,1440).
    /// </summary>
    [HttpGet( "{tournamentId}/calendar.ics", Name = "GetTournamentCalendarIcs" )]
    [ProducesResponseType( typeof( FileContentResult ), 200 )]
    [ProducesResponseType( 400 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 409 )]
    public async Task<IActionResult> GetTournamentCalendarIcs(int tournamentId, [FromQuery] string alarms = null, [FromQuery] string lang = null, CancellationToken cancellationToken = default )
    {
        AlarmStyle style;
        IReadOnlyList<int> alarmMinutes = null;

        // A missing or blank alarms value means display reminders; any other value must parse to a
        // known style or to minute values, else 400.
        if ( string.IsNullOrWhiteSpace( alarms ) )
            style = AlarmStyle.Display;
        else if ( ( style = IcsCalendarWriter.ParseStyle( alarms.Trim() ) ) == AlarmStyle.Unset && !IcsCalendarWriter.TryParseAlarms( alarms, out alarmMinutes ) )
            return Error( ErrorCode.MalformedRequestModel, "Parameter 'alarms' may be 'display', 'audio' (default: display) or up to 3 comma-separated minute values, 0–1440.", StatusCodes.Status400BadRequest );

        var (calendarEvent, error) = await BuildCalendarEventAsync( tournamentId, lang, cancellationToken );

        if ( error is not null )
            return error;

        // The writer is given the system clock, while the cancellation below uses the injected
        // time provider.
        string calendar = alarmMinutes is null
                              ? IcsCalendarWriter.Write( calendarEvent, DateTime.UtcNow, style )
                              : IcsCalendarWriter.Write( calendarEvent, alarmMinutes, _timeProvider.GetUtcNow().UtcDateTime );

        return File( Encoding.UTF8.GetBytes( calendar ), "text/calendar; charset=utf-8", IcsFileName( calendarEvent.Title, tournamentId ) );
    }

    /// <summary>
    /// The iCalendar cancellation of the tournament's event. 409 when the event still stands for the caller.
    /// </summary>
    [HttpGet( "{tournamentId}/calendar-cancel.ics", Name = "GetTournamentCalendarCancelIcs" )]
    [ProducesResponseType( typeof( FileContentResult ), 200 )]
    [ProducesResponseType( 404 )]
    [ProducesResponseType( 409 )]
    public async Task<IActionResult> GetTournamentCalendarCancelIcs(int tournamentId, [FromQuery] string lang = null, CancellationToken cancellationToken = default )
    {
        var (calendarEvent, error) = await BuildCalendarEventAsync( tournamentId, lang, cancellationToken, cancellation: true );

        if ( error is not null )
            return error;

        string calendar = IcsCalendarWriter.WriteCancellation( calendarEvent, _timeProvider.GetUtcNow().UtcDateTime );

        return File( Encoding.UTF8.GetBytes( calendar ), "text/calendar; charset=utf-8", IcsFileName( calendarEvent.Title, tournamentId ) );
    }

    /// <summary>
    /// The calendar event of the tournament, or the ready-made error result when the tournament is not found or the event is not
    /// available to the caller. The language is the 'lang' parameter, else the best supported Accept-Language, else the player's own.
    /// </summary>
    private async Task<(TournamentCalendarEvent calendarEvent, IActionResult error)> BuildCalendarEventAsync(int tournamentId, string lang, CancellationToken cancellationToken, bool cancellation = false )
    {
        int playerId = GetUserId();

        var tournament = await _tournamentRepository.GetTournamentAsync( tournamentId, includeParticipants: true, cancellationToken: cancellationToken);

        if ( tournament is null )
            return (null, Error( ErrorCode.NoSuchTournament, $"Tournament {tournamentId} not found.", StatusCodes.Status404NotFound ));

        // The ordinary event and the cancellation have opposite availability rules, so each uses
        // its own check and both failures share the 409 code.
        if ( cancellation
             ? !TournamentCalendar.IsCancellationAvailable( tournament, playerId )
             : !TournamentCalendar.IsAvailable( tournament, playerId ) )
            return (null, Error( ErrorCode.TournamentCalendarNotCancellable,
                                 cancellation
                                     ? "The event still stands for the caller (or the tournament has no start date): nothing to cancel."
                                     : "Only a tournament open for registration with a start date can be added, by its participant or organizer.",
                                 StatusCodes.Status409Conflict ));

        // Language priority: the explicit lang parameter, then Accept-Language entries from
        // highest quality down, taking the first supported one, then the player's stored language;
        // the player is only loaded when the first two yield nothing.
        var callerLanguage = SupportedLanguages.FromTag( lang )
                             ?? Request.GetTypedHeaders().AcceptLanguage
                                       .OrderByDescending( l => l.Quality ?? 1d )
                                       .Select( l => SupportedLanguages.FromTag( l.Value.Value ) )
                                       .FirstOrDefault( code => code.HasValue )
                             ?? SupportedLanguages.FromTag( ( await _playerRepository.GetPlayerAsync( playerId, false, false, false, cancellationToken ) )?.LanguageCode );
        // When no language is found the configured default language code is used.
        var translation    = Helpers.Helper.GetTranslation( Helpers.CultureInfoHelper.GetCultureInfo( callerLanguage?.ToString() ?? ALDENO.Configuration.AldenoConfiguration.LanguageCode ) );

        return (TournamentCalendar.Build( tournament, playerId, translation, _aldenoConfiguration ), null);
    }

    /// <summary>
    /// A '<title>.ics' filename for the download: the title without the table-tennis emoji and the characters a filename cannot
    /// carry, 'tournament-<id>' when nothing readable is left.
    /// </summary>
    private static string IcsFileName( string title, int tournamentId )
    {
        // The emoji is removed first so a title made only of it falls back to the id-based name.
        title = title.Replace( "🏓", "" );
        
        // Control characters and characters reserved in Windows file names are dropped so the name
        // is usable on common systems.
        string readable = new( title.Where( c => !char.IsControl( c ) && !"\\/:*?\"<>|".Contains( c ) ).ToArray() );
        
        // Trailing dots are removed because Windows file names cannot end with one. For example "
        // Cup: Final. " becomes "Cup Final".
        readable = readable.Trim().TrimEnd( '.' );

        // When nothing readable is left, tournament 42 downloads as "tournament-42.ics".
        return $"{( readable.Length > 0 ? readable : $"tournament-{tournamentId}" )}.ics";
    }

    /// <summary>
    /// The calculator's estimate for a tournament type, participant count, table count and sets per match, with the type's default
    /// schema.
    /// </summary>
    [HttpGet( "calculator", Name = "Calculate" )]
    [AllowAnonymous]
    [ProducesResponseType( typeof( TournamentCalculatorResponse ), 200 )]
    public TournamentCalculatorResponse Calculate([FromQuery] TournamentCalculatorRequest request )
    {
        var schema   = SchemaCalculator.DefaultSchemaFor( request.TournamentType, request.SetsInMatch );
        // The estimate uses 180 as a fixed argument for every request; the participant and table
        // counts are passed as given without checks here.
        var estimate = _calculator.EstimateBySchema( request.ParticipantCount, request.TablesCount, 180, schema );

        return TournamentCalculatorResponse.From( estimate );
    }
}
