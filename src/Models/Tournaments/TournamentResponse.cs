using ALDENO.Types;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Tournaments;

namespace ALDENO.API.Models.Tournaments;

/// <summary>
/// A tournament. On list endpoints stage + scalars only (Participants empty); on detail stage, Participants + Matches.
/// </summary>
public class TournamentResponse
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public TournamentStatus Status { get; set; }
    public TournamentType? TournamentType { get; set; }
    public TournamentSchema? Plan { get; set; }
    public TournamentSchema? Schema { get; set; }
    public byte? LongRounds { get; set; }
    public bool IsOneDayFormat { get; set; }
    public byte SetsInMatch { get; set; }
    public DateTime? StartDate { get; set; }
    /// <summary>The tournament venue's UTC offset (minutes) — resolves the local wall time on the client.</summary>
    public short? StartDateUtcOffsetMinutes { get; set; }
    public DateTime? RegistrationDeadline { get; set; }
    public string? PlaceAddress { get; set; }
    public int? VenueId { get; set; }
    public string? VenueName { get; set; }
    public int? ChatId { get; set; }
    public string? ChatName { get; set; }
    public string? ChatLink { get; set; }
    public int? AnnounceTopicId { get; set; }
    public short? AnnounceRepostAfterMessages { get; set; }
    public byte? AnnounceRepostAfterHours { get; set; }
    /// <summary>Metres from the caller, precision-blurred per server config (never exact).</summary>
    public double? DistanceMeters { get; set; }
    public int OrganizerId { get; set; }
    public string OrganizerName { get; set; } = string.Empty;
    public TournamentAccess Access { get; set; }
    public int? MinRating { get; set; }
    public int? MaxRating { get; set; }
    public bool OnlyRated { get; set; }
    public bool OnlyChatMembers { get; set; }
    public byte? MinParticipants { get; set; }
    public byte? MaxParticipants { get; set; }
    public string? EntryFeeNote { get; set; }
    public string? Recap { get; set; }
    public ResultInputMode ResultInputMode { get; set; }
    public bool AllowSelfScheduledScores { get; set; }
    public byte? TablesCount { get; set; }
    public bool AutoCallEnabled { get; set; }
    public string WalkoverScore { get; set; } = "11:0";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? ResultsPublishedAt { get; set; }
    /// <summary>Optimistic-concurrency token: send back on Update.</summary>
    public long Version { get; set; }
    public bool CanFinishEarly { get; set; }
    public FormatEditScope FormatEditScope { get; set; }
    public List<CoOrganizerResponse> CoOrganizers { get; set; } = new();
    public List<ParticipantResponse> Participants { get; set; } = new();
    public List<ParticipantResponse> DeclinedParticipants { get; set; } = new();
    /// <summary>Waitlisted names in ladder order — detail stage only; empty on list endpoints.</summary>
    public List<WaitlistEntryResponse> Waitlist { get; set; } = new();
    /// <summary>How many places ahead the caller is on the waitlist; -1 = on the list but behind the manager's ladder order; null = not on it. Detail stage only.</summary>
    public int? YourWaitlistPosition { get; set; }
    /// <summary>The point in a guest-link request's life where the guest themselves resolves it (they can close an ownerless tournament) — detail stage only; see <see cref="GuestLinkWindowResponse"/>.</summary>
    public GuestLinkWindowResponse GuestLinkWindow { get; set; } = new();
    /// <summary>Guest-link requests: the organizer stage sees every pending request to review; a signed-in player sees theirs — never someone else's. Detail stage only.</summary>
    public List<GuestLinkRequestResponse> GuestLinkRequests { get; set; } = new();
    public List<TournamentMatchResponse> Matches { get; set; } = new();
    /// <summary>Ладдер configuration (norms + rule toggles). Detail stage only — null on list endpoints / non-Ladder types.</summary>
    public LadderSettingsResponse? Ladder { get; set; }
    /// <summary>Management view of the non-auto call queue. Non-null only on a queue-affected tournament's detail response for its managers; null everywhere else.</summary>
    public TournamentQueueResponse? Queue { get; set; }
    /// <summary>The server's computed standings — null when the client may still be reconciling optimistic scores, so it computes its own.</summary>
    public List<TournamentStandingEntry>? Standings { get; set; }
    public List<LadderGameResponse> LadderGames { get; set; } = new();
    /// <summary>The pair queue: every pair (REGISTERED/CONFIRMED/DECLINED), so the response is self-contained. Every player sees it (every game is already public); a player pill's profile destination resolves to the player (roster when registered, else their claimed guest's public profile, chat mode included — per-chat game scores are already profile-visible). Detail stage only.</summary>
    public List<LadderPairResponse> LadderPairs { get; set; } = new();

    public static TournamentResponse From(
        TournamentModel m,
        int geoPrecision = 500,
        bool includeRttfPii = false,
        int? currentYear = null,
        int callerId = 0,
        bool isAdmin = false,
        TournamentQueueResponse? queue = null,
        List<TournamentStandingEntry>? standings = null,
        double? distanceMetersOverride = null,
        bool canManage = false,
        DateTime? now = null)
    {
        // An in-progress tournament whose podium is already decided while matches stay open may finish
        // early; open matches that can still move a placement get flagged. Compute once and hand both results down.
        bool podiumLocked = m.Status == TournamentStatus.InProgress
                            && HasOpenMatches(m)
                            && PodiumLock.IsPodiumDecided(m);
        // Flags are only computed when the podium is already decided. Otherwise the set stays
        // empty and no match gets an AffectsPlacement value.
        HashSet<int> affectingIds = podiumLocked
            ? PodiumLock.OpenMatchesAffectingPlacement(m).ToHashSet()
            : [];
        // If the podium is locked but no open match can move a placement, no match is flagged.
        // CanFinishEarly is still passed down as true, because it depends only on podiumLocked.
        bool badgeActive = podiumLocked && affectingIds.Count > 0;
        var matches = TournamentScheduleOrder.OrderForSchedule(m.Matches).Select(mm =>
        {
            var mr = TournamentMatchResponse.From(mm);
            // Only open matches receive the flag. Closed matches keep the default from
            // TournamentMatchResponse.From even while the badge is active.
            if (badgeActive && IsOpen(mm.Status))
            {
                mr.AffectsPlacement = affectingIds.Contains(mm.Id);
            }

            return mr;
        }).ToList();

        // The list is built here, in schedule order, before the private overload runs, so that
        // overload never reorders or re-derives the flags. An explicit distance override wins over
        // the model's own distance, and a missing clock falls back to the current UTC time, so a
        // caller can pin "now" when building the guest-link window.
        return From(m, geoPrecision, canFinishEarly: podiumLocked, matches, includeRttfPii, currentYear, callerId, isAdmin, queue,
            standings, distanceMetersOverride ?? m.DistanceMeters, canManage, now ?? DateTime.UtcNow);
    }

    /// <summary>
    /// This holds the same definition of "open" as IsOpen, so the podium check and the per-match
    /// flagging agree on which matches count.
    /// </summary>
    private static bool HasOpenMatches(TournamentModel m) => m.Matches.Any(x => IsOpen(x.Status));

    /// <summary>
    /// Shared with TournamentListItem.BuildMyNextMatch, so changing this set also changes which
    /// match a player's list card shows.
    /// </summary>
    internal static bool IsOpen(TournamentMatchStatus s) =>
        s is TournamentMatchStatus.Scheduled
            or TournamentMatchStatus.Called
            or TournamentMatchStatus.Playing
            or TournamentMatchStatus.ResultPendingConfirmation;

    private static TournamentResponse From(
        TournamentModel m,
        int geoPrecision,
        bool canFinishEarly,
        List<TournamentMatchResponse> matches,
        bool includeRttfPii,
        int? currentYear,
        int callerId,
        bool isAdmin,
        TournamentQueueResponse? queue,
        List<TournamentStandingEntry>? standings,
        double? distanceMeters,
        bool canManage,
        DateTime now)
    {
        return new TournamentResponse
        {
            Id = m.Id,
            Name = m.Name,
            Description = m.Description,
            Status = m.Status,
            TournamentType = m.TournamentType,
            Plan = m.Plan,
            Schema = m.Schema,
            LongRounds = m.LongRounds,
            IsOneDayFormat = m.IsOneDayFormat,
            SetsInMatch = m.SetsInMatch,
            StartDate = m.StartDate,
            StartDateUtcOffsetMinutes = m.StartDateUtcOffsetMinutes,
            RegistrationDeadline = m.RegistrationDeadline,
            PlaceAddress = m.Place,
            VenueId = m.VenueId,
            VenueName = m.Venue?.Name,
            ChatId = m.ChatId,
            ChatName = m.Chat?.Name,
            ChatLink = m.Chat?.ChatLink,
            AnnounceTopicId = m.AnnounceTopicId,
            AnnounceRepostAfterMessages = m.AnnounceRepostAfterMessages,
            AnnounceRepostAfterHours = m.AnnounceRepostAfterHours,
            DistanceMeters = BlurDistance(distanceMeters, geoPrecision),
            OrganizerId = m.OrganizerId,
            OrganizerName = m.Organizer?.CustomName ?? m.Organizer?.Name ?? m.Organizer?.TelegramUsername ?? string.Empty,
            Access = m.Access,
            MinRating = m.MinRating,
            MaxRating = m.MaxRating,
            OnlyRated = m.OnlyRated,
            OnlyChatMembers = m.OnlyChatMembers,
            MinParticipants = m.MinParticipants,
            MaxParticipants = m.MaxParticipants,
            EntryFeeNote = m.EntryFeeNote,
            Recap = m.Recap,
            ResultInputMode = m.ResultInputMode,
            AllowSelfScheduledScores = m.AllowSelfScheduledScores,
            TablesCount = m.TablesCount,
            AutoCallEnabled = m.AutoCallEnabled,
            WalkoverScore = m.WalkoverScore,
            CreatedAt = m.CreatedAt,
            UpdatedAt = m.UpdatedAt,
            ResultsPublishedAt = m.ResultsPublishedAt,
            Version = m.Version,
            CanFinishEarly = canFinishEarly,
            FormatEditScope = TournamentFormatChange.ScopeOf(m),
            CoOrganizers = m.CoOrganizers.Select(CoOrganizerResponse.From).ToList(),
            // Declined participants stay on the record (their score rows back the history) but
            // are not standings / match material — keep them off the registered list entirely.
            Participants = m.Participants.Where(p => p.DeclinedAt is null)
                .Select(p => ParticipantResponse.From(p, includeRttfPii, currentYear, callerId, isAdmin, canManage)).ToList(),
            // Organizers only — a player reads their decline via their own participation.
            DeclinedParticipants = canManage
                ? m.Participants.Where(p => p.DeclinedAt is not null)
                    .Select(p => ParticipantResponse.From(p, includeRttfPii, currentYear, callerId, isAdmin, canManage)).ToList()
                : [],
            Waitlist = WaitlistEntryResponse.ListFrom(m.Waitlist, callerId, canManage, TournamentService.LadderPairSeats(m)),
            YourWaitlistPosition = TournamentWaitlistOrder.PositionOf(m.Waitlist, callerId),
            GuestLinkWindow = GuestLinkWindowResponse.From(GuestLinkRules.Window(m, now)),
            GuestLinkRequests = GuestLinkRequestsFor(m, callerId, isAdmin),
            Matches = matches,
            Ladder = LadderSettingsResponse.From(m),
            LadderGames = m.LadderGames.OrderByDescending(g => g.Id).Select(LadderGameResponse.From).ToList(),
            LadderPairs = LadderPairResponse.ListFrom(m.LadderGames, m.Status == TournamentStatus.Finished),
            Queue = queue,
            Standings = standings,
        };
    }

    private static List<GuestLinkRequestResponse> GuestLinkRequestsFor(TournamentModel m, int callerId, bool isAdmin)
    {
        // Admins count as organizers here even without owning the tournament. A callerId of 0
        // stands for an anonymous caller and never matches OrganizerId, even if OrganizerId were
        // 0.
        bool isOrganizer = isAdmin || (callerId != 0 && callerId == m.OrganizerId);
        // ToDictionary throws on duplicate keys, so participant ids must be unique within the
        // tournament. The value may be null when a participant has neither a linked guest name nor
        // a loaded player.
        var guestNames = m.Participants.ToDictionary(p => p.Id,
            p => p.LinkedGuestName ?? p.Player?.GetDisplayName());

        // Requests whose Player is not loaded are always dropped, even for organizers. A
        // non-organizer sees only rows where PlayerId equals their own nonzero id. Ordering by
        // creation time, then by id, keeps the order stable when two requests share a timestamp.
        return m.GuestLinkRequests
            .Where(r => r.Player is not null && (isOrganizer || (callerId != 0 && r.PlayerId == callerId)))
            .OrderBy(r => r.CreatedAt).ThenBy(r => r.Id)
            .Select(r => GuestLinkRequestResponse.From(r, m, guestNames.GetValueOrDefault(r.ParticipantId)))
            .ToList();
    }

    /// <summary>Rounds a distance DOWN to a multiple of the configured precision — the exact value never leaves the server.</summary>
    internal static int? BlurDistance(double? distanceMeters, int geoPrecision)
    {
        if (distanceMeters is null) return null;
        // Precision is clamped to at least 1 so a zero or negative configured precision cannot
        // divide by zero; with 1 the distance is only truncated to whole metres.
        int step = Math.Max(1, geoPrecision);
        // The cast truncates toward zero, so the value is rounded down to a multiple of the step,
        // never up. Example: 1730 m with precision 500 gives 1730 / 500 = 3.46, truncated to 3,
        // then 3 * 500 = 1500 m. Anything under one step reports 0.
        int blurred = (int)(distanceMeters.Value / step);
        return blurred * step;
    }
}

/// <summary>
/// Compact tournament row for list screens — everything the lobby card paints, and nothing else.
/// The full <see cref="TournamentResponse"/> drags along the round schema, full participant rows
/// and every match.
/// </summary>
public class TournamentListItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TournamentStatus Status { get; set; }
    public TournamentType? TournamentType { get; set; }
    public TournamentAccess Access { get; set; }
    public bool IsOneDayFormat { get; set; }
    public DateTime? StartDate { get; set; }
    /// <summary>The venue's UTC offset (minutes) — resolves the local wall time on the client.</summary>
    public short? StartDateUtcOffsetMinutes { get; set; }
    public string? PlaceAddress { get; set; }
    public string? ChatName { get; set; }
    public string? ChatLink { get; set; }
    public int OrganizerId { get; set; }
    public string OrganizerName { get; set; } = string.Empty;
    public int ParticipantCount { get; set; }
    /// <summary>A participant row exists — a tournament every participant has since left is over-and-out, not upcoming.</summary>
    public bool HadParticipants { get; set; }
    /// <summary>The signed-in caller is an active participant — keeps a registered tournament climbing the feed. Null when anonymous.</summary>
    public bool? AmIRegistered { get; set; }
    /// <summary>The caller's own registration awaits their confirmation (and a confirm deadline exists) — the home banner's source.</summary>
    public bool MyParticipationUnconfirmed { get; set; }
    /// <summary>The signed-in caller is a co-organizer — keeps a managed tournament climbing the feed. Null when anonymous.</summary>
    public bool? AmICoOrganizer { get; set; }
    public int CoOrganizerCount { get; set; }
    /// <summary>Waitlisted names currently queued for their turn — the «Списки» home-feed summary's chip source.</summary>
    public int WaitlistCount { get; set; }
    /// <summary>The caller's 1-based place on the waitlist; -1 = on the list but behind the manager's ladder order; null = not on it. Null when anonymous.</summary>
    public int? YourWaitlistPosition { get; set; }
    /// <summary>The caller's match awaiting action — the "Твой матч" carousel's source. Null when anonymous, not registered, or nothing open.</summary>
    public MyNextMatchSummary? MyNextMatch { get; set; }
    /// <summary>Metres from the caller, precision-blurred per server config (never exact).</summary>
    public int? DistanceMeters { get; set; }
    public int? MinRating { get; set; }
    public int? MaxRating { get; set; }
    public byte? MaxParticipants { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Ladder summary for the list card — null for non-Ladder formats.</summary>
    public LadderListSummary? Ladder { get; set; }
    /// <summary>Guest-link claims awaiting the caller's review — nonzero only for the tournament's manager; 0 for everyone else.</summary>
    public int PendingGuestLinkRequests { get; set; }
    /// <summary>Incoming score confirmations the caller must act on — nonzero only for a manager of an in-progress non-Ladder tournament; 0 for everyone else.</summary>
    public int PendingScoreConfirmations { get; set; }

    /// <summary>The player's next open match, when it is their match to act on. <see cref="SubmittedByMe"/> distinguishes waiting for the opponent from reviewing their score.</summary>
    public sealed record MyNextMatchSummary
    {
        public int Id { get; set; }
        public TournamentMatchStatus Status { get; set; }
        public byte? TableNumber { get; set; }
        public int? OpponentParticipantId { get; set; }
        public string OpponentName { get; set; } = string.Empty;
        public bool SubmittedByMe { get; set; }
    }

    public static TournamentListItem From(TournamentModel m, int requesterId = 0, int geoPrecision = 500)
    {
        return new TournamentListItem
        {
            Id = m.Id,
            Name = m.Name,
            Status = m.Status,
            TournamentType = m.TournamentType,
            Access = m.Access,
            IsOneDayFormat = m.IsOneDayFormat,
            StartDate = m.StartDate,
            StartDateUtcOffsetMinutes = m.StartDateUtcOffsetMinutes,
            PlaceAddress = m.Place,
            ChatName = m.Chat?.Name,
            ChatLink = m.Chat?.ChatLink,
            OrganizerId = m.OrganizerId,
            OrganizerName = m.Organizer?.CustomName ?? m.Organizer?.Name ?? m.Organizer?.TelegramUsername ?? string.Empty,
            ParticipantCount = m.Participants.Count(p => p.IsActive),
            HadParticipants = m.Participants.Count != 0,
            AmIRegistered = requesterId <= 0
                ? null
                : m.Participants.Any(p => p.PlayerId == requesterId && p.IsActive),
            MyParticipationUnconfirmed = ParticipationConfirmation.IsAwaited(m, requesterId),
            AmICoOrganizer = requesterId <= 0
                ? null
                : m.CoOrganizers.Any(c => c.PlayerId == requesterId),
            CoOrganizerCount = m.CoOrganizers.Count,
            WaitlistCount = m.Waitlist.Count,
            YourWaitlistPosition = TournamentWaitlistOrder.PositionOf(m.Waitlist, requesterId),
            MyNextMatch = BuildMyNextMatch(m, requesterId),
            DistanceMeters = TournamentResponse.BlurDistance(m.DistanceMeters, geoPrecision),
            MinRating = m.MinRating,
            MaxRating = m.MaxRating,
            MaxParticipants = m.MaxParticipants,
            CreatedAt = m.CreatedAt,
            Ladder = LadderListSummary.From(m, requesterId),
            PendingGuestLinkRequests = requesterId > 0 && requesterId == m.OrganizerId
                ? m.GuestLinkRequests.Count(r => r.Status == GuestLinkRequestStatus.Pending)
                : 0,
            PendingScoreConfirmations = CountPendingScoreConfirmations(m, requesterId),
        };
    }

    /// <summary>
    /// This is 0 for anonymous callers, for tournaments that are not in progress, for Ladder
    /// tournaments and for callers who do not manage the tournament. Otherwise it counts every
    /// match in the tournament that is pending confirmation, not only the caller's own matches.
    /// </summary>
    private static int CountPendingScoreConfirmations(TournamentModel m, int requesterId) =>
        // The inbox only exists for match-based scores — non-Ladder, in-progress, managed by the caller.
        requesterId > 0 && m.Status == TournamentStatus.InProgress && m.TournamentType != ALDENO.Types.TournamentType.Ladder && m.IsManagedBy(requesterId)
            ? m.Matches.Count(match => match.Status == TournamentMatchStatus.ResultPendingConfirmation)
            : 0;

    /// <summary>The caller's own open match, picked by <see cref="MatchPriority"/>, then by id.</summary>
    private static MyNextMatchSummary? BuildMyNextMatch(TournamentModel m, int requesterId)
    {
        // Anonymous or non-positive ids, tournaments that are not in progress, and tournaments
        // without matches all return no card without touching participants.
        if (requesterId <= 0 || m.Status != TournamentStatus.InProgress || m.Matches.Count == 0) return null;
        // Only an active participant row counts. A player who has left gets no next match even if
        // their old matches are still open.
        var myParticipant = m.Participants.FirstOrDefault(p => p.PlayerId == requesterId && p.IsActive);
        if (myParticipant is null) return null;

        // Matches where the caller is on either side are ranked by MatchPriority. Ties within the
        // same priority go to the lowest id.
        var match = m.Matches
            .Where(match => TournamentResponse.IsOpen(match.Status)
                            && (match.Participant1Id == myParticipant.Id || match.Participant2Id == myParticipant.Id))
            .OrderBy(match => MatchPriority(match, requesterId))
            .ThenBy(match => match.Id) // keep it stable
            .FirstOrDefault();
        if (match is null) return null;

        bool iAmP1 = match.Participant1Id == myParticipant.Id;
        // The opponent navigation may be null, for example when the other side is not yet assigned
        // or not loaded. The name then falls back to an empty string, while the id is reported as
        // stored.
        var opponent = iAmP1 ? match.Participant2 : match.Participant1;
        return new MyNextMatchSummary
        {
            Id = match.Id,
            Status = match.Status,
            TableNumber = match.TableNumber,
            OpponentParticipantId = iAmP1 ? match.Participant2Id : match.Participant1Id,
            OpponentName = opponent?.Player?.CustomName ?? opponent?.Player?.Name ?? string.Empty,
            SubmittedByMe = IsSubmittedBy(match, requesterId),
        };
    }

    /// <summary>
    /// This is true only while the result is still pending. Once the match leaves
    /// ResultPendingConfirmation it is false, even though SubmittedById may still hold the caller's
    /// id.
    /// </summary>
    private static bool IsSubmittedBy(TournamentMatchModel match, int playerId) =>
        match.Status == TournamentMatchStatus.ResultPendingConfirmation && match.SubmittedById == playerId;

    /// <summary>Lower sorts first: a score awaiting the caller's confirmation → called → playing → the caller's score awaiting the opponent → scheduled → the rest.</summary>
    private static int MatchPriority(TournamentMatchModel match, int requesterId) => match.Status switch
    {
        TournamentMatchStatus.ResultPendingConfirmation => IsSubmittedBy(match, requesterId) ? 3 : 0,
        TournamentMatchStatus.Called => 1,
        TournamentMatchStatus.Playing => 2,
        TournamentMatchStatus.Scheduled => 4,
        _ => 5,
    };
}

/// <summary>A cursor-paginated page of list-card tournament summaries.</summary>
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
