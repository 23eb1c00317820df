/*
 * Links a guest seat of a tournament to a real player and hands the guest's tournament games over
 * to that player's hand. Players ask through requests, which the creator approves by linking or
 * closes through DecideRequestAsync; the creator can also search candidates and link directly.
 * Previews and links both run PlanLinkAsync, which gathers the guest's games and record, picks the
 * mode and simulates the re-rating on a copy of the hand; LinkGuestAsync then runs the same Rerate
 * on the real hand. Every entry starts from LoadAsync, and the ones that change state end in one
 * SaveAsync with TournamentChange.Participants.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.PushNotifications;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// Guest linking. Only the creator (or an admin) links and rejects; a guest is linked while the window is open (until
/// <see cref="GuestLinkRules.WindowDays"/> days after the end), an admin also later. The guest's rated games are re-rated
/// from the player's rating, or appended without recalculation when the player has played since or the window is over.
/// </summary>
public partial class TournamentService
{
    /// <summary>
    /// Upper bound of the candidate search: the caller's limit is clamped to 1..50 before the
    /// query.
    /// </summary>
    public const int MaxGuestLinkCandidates = 50;

    /// <summary>
    /// An admin always passes; a requester id of 0 never counts as the organizer, even when
    /// OrganizerId is 0.
    /// </summary>
    private static bool IsCreator(TournamentModel t, int requesterId, bool isAdmin) => isAdmin || (requesterId != 0 && t.OrganizerId == requesterId);

    /// <summary>An active, not yet linked guest of the tournament.</summary>
    private static TournamentParticipantModel? LinkableGuest(TournamentModel t, int participantId) =>
        t.Participants.FirstOrDefault(p => p.Id == participantId && p.IsActive && p.LinkMode == null && p.Player is { IsTournamentGuest: true });

    /// <summary>
    /// The hands are needed to find the one matching the guest's hand type; the result is null when
    /// no player has the id.
    /// </summary>
    private Task<PlayerModel?> PlayerWithHandsAsync(int playerId, CancellationToken ct) =>
        db.Set<PlayerModel>().Include(p => p.Hands).Include(p => p.Images).FirstOrDefaultAsync(p => p.Id == playerId, ct);

    /// <summary>A real player other than the organizer, not yet active in the tournament.</summary>
    private static TournamentServiceError? CheckLinkPlayer(TournamentModel t, PlayerModel? player) =>
        player is null || player.IsTournamentGuest || player.Id == t.OrganizerId ? TournamentServiceError.LinkGuestPlayerNotLinkable
        : t.Participants.Any(p => p.PlayerId == player.Id && p.IsActive) ? TournamentServiceError.LinkGuestAlreadyParticipant
        : null;

    /// <summary>
    /// Nothing is saved here. Without a player id the preview holds only the guest's record and the
    /// mode, because PlanLinkAsync returns before its rating simulation.
    /// </summary>
    public async Task<(GuestLinkPreview?, TournamentServiceError?)> GetGuestLinkPreviewAsync(int tournamentId, int participantId, int? playerId,
        int requesterId, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound);
        // A player previews the link to himself; the creator for anyone.
        if (playerId is int other && other != requesterId && !IsCreator(t, requesterId, isAdmin)) return (null, TournamentServiceError.NotTournamentCreator);
        // Admins may preview after the window has closed; everyone else is refused.
        if (!isAdmin && !GuestLinkRules.Window(t, Now).Open) return (null, TournamentServiceError.TournamentGuestTooOld);
        var guest = LinkableGuest(t, participantId);
        if (guest is null) return (null, TournamentServiceError.LinkGuestNotLinkable);
        PlayerModel? player = null;
        // The player is assigned inside the condition so that, when the check passes,
        // PlanLinkAsync gets the loaded player rather than null.
        if (playerId is int id && CheckLinkPlayer(t, player = await PlayerWithHandsAsync(id, cancellationToken)) is { } error) return (null, error);
        var plan = await PlanLinkAsync(t, guest, player, cancellationToken);
        return (plan.Preview, null);
    }

    /// <summary>
    /// Only the creator searches. The result leaves out guests and the organizer but keeps players
    /// already active in the tournament, flagged as InTournament; linking one of them would later
    /// fail in CheckLinkPlayer.
    /// </summary>
    public async Task<(IEnumerable<GuestLinkCandidate>?, TournamentServiceError?)> GetGuestLinkCandidatesAsync(int tournamentId, int participantId, string q,
        int limit, int requesterId, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound);
        if (!IsCreator(t, requesterId, isAdmin)) return (null, TournamentServiceError.NotTournamentCreator);
        var guest = LinkableGuest(t, participantId);
        if (guest is null) return (null, TournamentServiceError.LinkGuestNotLinkable);
        // A null or blank query returns an empty list without touching the database.
        q = (q ?? "").Trim();
        if (q.Length == 0) return ([], null);
        // Matches on any of the three names. Ordering by display name and then id keeps the Take
        // stable, and AsSplitQuery loads the two included collections in separate queries instead
        // of one joined result.
        var players = await db.Set<PlayerModel>().AsNoTracking().Include(p => p.Hands).Include(p => p.Images)
            .Where(p => !p.IsTournamentGuest && p.Id != t.OrganizerId
                        && (p.CustomName!.Contains(q) || p.Name!.Contains(q) || p.TelegramUsername!.Contains(q)))
            .OrderBy(p => p.CustomName ?? p.Name).ThenBy(p => p.Id)
            .Take(Math.Clamp(limit, 1, MaxGuestLinkCandidates)).AsSplitQuery().ToListAsync(cancellationToken);
        var guestName = guest.Player!.GetDisplayName();
        return (players.Select(p =>
        {
            var (similar, createdAfter) = GuestLinkRules.Signals(t, guestName, p);
            return new GuestLinkCandidate
            {
                Player = p, SimilarName = similar, CreatedAfterTournament = createdAfter, IsNew = GuestLinkRules.IsNewProfile(p),
                InTournament = t.Participants.Any(x => x.PlayerId == p.Id && x.IsActive),
            };
        }).ToList(), null);
    }

    /// <summary>
    /// The requester asks to be linked himself, so his id is also the player to check; unlike the
    /// creator's link there is no admin bypass of the window.
    /// </summary>
    public async Task<(TournamentGuestLinkRequestModel?, TournamentServiceError?)> RequestGuestLinkAsync(int tournamentId, int participantId, int requesterId,
        CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound);
        if (!GuestLinkRules.Window(t, Now).Open) return (null, TournamentServiceError.TournamentGuestTooOld);
        if (LinkableGuest(t, participantId) is null) return (null, TournamentServiceError.LinkGuestNotLinkable);
        var player = await PlayerWithHandsAsync(requesterId, cancellationToken);
        if (CheckLinkPlayer(t, player) is { } error) return (null, error);
        var mine = t.GuestLinkRequests.Where(r => r.PlayerId == requesterId).ToList();
        // A rejection for this guest blocks asking for it again; a rejection for another guest
        // does not.
        if (mine.Any(r => r.ParticipantId == participantId && r.Status == GuestLinkRequestStatus.Rejected))
            return (null, TournamentServiceError.LinkGuestRequestDeclined);
        // Any pending request, for any guest here, blocks a new one, so a player has at most one
        // open request per tournament; withdrawn ones do not count.
        if (mine.Any(r => r.Status == GuestLinkRequestStatus.Pending)) return (null, TournamentServiceError.LinkGuestDuplicateRequest);
        var request = new TournamentGuestLinkRequestModel
        {
            ParticipantId = participantId, PlayerId = requesterId, Player = player!, Status = GuestLinkRequestStatus.Pending, CreatedAt = Now,
        };
        // Player is non-null here because CheckLinkPlayer refuses a null player.
        t.GuestLinkRequests.Add(request);
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (request, null);
    }

    /// <summary>
    /// Only the request's own player withdraws; anyone else gets LinkRequestNotFound, the same
    /// answer as for a missing request.
    /// </summary>
    public Task<TournamentServiceError?> WithdrawGuestLinkRequestAsync(int tournamentId, int requestId, int requesterId, CancellationToken cancellationToken) =>
        DecideRequestAsync(tournamentId, requestId, GuestLinkRequestStatus.Withdrawn,
            (t, r) => r.PlayerId == requesterId ? null : TournamentServiceError.LinkRequestNotFound, cancellationToken);

    /// <summary>
    /// Only the creator or an admin rejects, at any time, since no window check is made.
    /// </summary>
    public Task<TournamentServiceError?> RejectGuestLinkRequestAsync(int tournamentId, int requestId, int requesterId, bool isAdmin,
        CancellationToken cancellationToken) =>
        DecideRequestAsync(tournamentId, requestId, GuestLinkRequestStatus.Rejected,
            (t, r) => IsCreator(t, requesterId, isAdmin) ? null : TournamentServiceError.NotTournamentCreator, cancellationToken);

    /// <summary>Closes a pending request of the tournament with the status, when the caller may.</summary>
    private async Task<TournamentServiceError?> DecideRequestAsync(int tournamentId, int requestId, GuestLinkRequestStatus status,
        Func<TournamentModel, TournamentGuestLinkRequestModel, TournamentServiceError?> allowed, CancellationToken ct)
    {
        var t = await LoadAsync(tournamentId, ct);
        if (t is null) return TournamentServiceError.TournamentNotFound;
        var request = t.GuestLinkRequests.FirstOrDefault(r => r.Id == requestId);
        if (request is null) return TournamentServiceError.LinkRequestNotFound;
        // The permission test runs before the status test, so a caller without rights gets his
        // refusal even for an already decided request.
        if (allowed(t, request) is { } error) return error;
        if (request.Status != GuestLinkRequestStatus.Pending) return TournamentServiceError.LinkRequestAlreadyDecided;
        (request.Status, request.DecidedAt) = (status, Now);
        await SaveAsync(t, TournamentChange.Participants, ct);
        return null;
    }

    public async Task<(TournamentParticipantModel?, TournamentServiceError?)> LinkGuestAsync(int tournamentId, int participantId, int playerId,
        int? requestId, int requesterId, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound);
        if (!IsCreator(t, requesterId, isAdmin)) return (null, TournamentServiceError.NotTournamentCreator);
        // As in the preview, admins may link after the window.
        if (!isAdmin && !GuestLinkRules.Window(t, Now).Open) return (null, TournamentServiceError.TournamentGuestTooOld);
        var guest = LinkableGuest(t, participantId);
        if (guest is null) return (null, TournamentServiceError.LinkGuestNotLinkable);
        TournamentGuestLinkRequestModel? request = null;
        if (requestId is int rid)
        {
            // The request must be this guest's; without a player id the requester is linked.
            request = t.GuestLinkRequests.FirstOrDefault(r => r.Id == rid && r.ParticipantId == participantId);
            // && binds tighter than ||, so a player id of 0 accepts the request's player, while
            // any other id must equal it; for example, playerId 0 with a request from player 42
            // links player 42.
            if (request is null || playerId != 0 && playerId != request.PlayerId) return (null, TournamentServiceError.LinkRequestNotFound);
            if (request.Status != GuestLinkRequestStatus.Pending) return (null, TournamentServiceError.LinkRequestAlreadyDecided);
            playerId = request.PlayerId;
        }
        var player = await PlayerWithHandsAsync(playerId, cancellationToken);
        if (CheckLinkPlayer(t, player) is { } error) return (null, error);

        // The plan is made before any hand or game changes, so its mode and games reflect the
        // state before the link.
        var plan = await PlanLinkAsync(t, guest, player, cancellationToken);
        // Found the same way as in PlanLinkAsync, so the side test below picks the same seat in
        // each game that the plan's query matched.
        int? guestHandId = guest.Player!.Hands.FirstOrDefault(h => h.HandType == guest.HandType)?.Id;
        var hand = player!.Hands.FirstOrDefault(h => h.HandType == guest.HandType);
        // The player gets a hand of the guest's type when he has none, so every game has a hand to
        // move to.
        if (hand is null) player.Hands.Add(hand = new HandModel { HandType = guest.HandType, Player = player });
        foreach (var g in plan.Games)
        {
            // True when the guest sat on side 1 of this game.
            bool first = g.PlayerHand1Id == guestHandId;
            if (plan.Preview.Mode == GuestLinkMode.Recalculate)
            {
                // Games come in the plan's date order, so the real hand is re-rated in the same
                // sequence the preview ran on its copy; the opponent's stored values are left as
                // they are.
                var (start, delta) = Rerate(hand, g, first);
                // Only the guest's side gets the new start rating and delta, and its not-applied
                // flag is cleared.
                if (first) (g.StartRatingPlayer1, g.RatingDelta1, g.RatingNotApplied1) = (start, delta, false);
                else (g.StartRatingPlayer2, g.RatingDelta2, g.RatingNotApplied2) = (start, delta, false);
            }
            else
            {
                // Appended: the game counts for the player, its rating change (against the guest's seed) does not.
                hand.Games++;
                // The flag marks the stored delta on the guest's side as not applied to the
                // player's rating.
                if (first) g.RatingNotApplied1 = true;
                else g.RatingNotApplied2 = true;
            }
            // In both modes the game moves from the guest's hand to the player's.
            if (first) g.PlayerHand1 = hand;
            else g.PlayerHand2 = hand;
        }

        (guest.LinkMode, guest.LinkedGuestName, guest.LinkedAt) = (plan.Preview.Mode, guest.Player.GetDisplayName(), Now);
        (guest.LinkVia, guest.LinkRatingBefore, guest.LinkRatingAfter) = (request is null ? GuestLinkVia.Organizer : GuestLinkVia.Request,
            plan.Preview.RatingBefore, plan.Preview.RatingAfter);
        (guest.PlayerId, guest.Player) = (player.Id, player);
        if (request is not null) (request.Status, request.DecidedAt) = (GuestLinkRequestStatus.Approved, Now);
        // The other requests for this guest are answered by the link.
        foreach (var other in t.GuestLinkRequests.Where(r => r.ParticipantId == participantId && r.Status == GuestLinkRequestStatus.Pending))
            (other.Status, other.DecidedAt) = (GuestLinkRequestStatus.Rejected, Now);
        // The player now holds the guest's seat, so any waiting entry of his is dropped.
        t.Waitlist.RemoveAll(w => w.PlayerId == player.Id);
        // One save covers the games, the hand, the seat, the requests and the waitlist; the games
        // are saved because PlanLinkAsync loaded them tracked.
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (guest, null);
    }

    /// <summary>
    /// The guest's record and rated games in the tournament, and the link's mode: appended when the window is over or the
    /// player has rated games after the guest's first one, else re-rated from the player's rating (simulated here).
    /// </summary>
    private async Task<(GuestLinkPreview Preview, List<GameModel> Games)> PlanLinkAsync(TournamentModel t, TournamentParticipantModel guest,
        PlayerModel? player, CancellationToken ct)
    {
        int? guestHandId = guest.Player!.Hands.FirstOrDefault(h => h.HandType == guest.HandType)?.Id;
        // Discarded games are left out. Ordering by confirm date (else submit date) and then by id
        // fixes the re-rating sequence. The query stays tracked because LinkGuestAsync edits these
        // games.
        var games = await db.Set<GameModel>().Include(g => g.PlayerHand1).Include(g => g.PlayerHand2)
            .Where(g => g.TournamentId == t.Id && g.DiscardedById == null && (g.PlayerHand1Id == guestHandId || g.PlayerHand2Id == guestHandId))
            .OrderBy(g => g.ConfirmDate ?? g.SubmitDate).ThenBy(g => g.Id).ToListAsync(ct);
        // Only completed matches with both seats filled count, so byes are left out.
        var played = t.Matches.Where(m => m.Status == TournamentMatchStatus.Completed && m.Participant1Id != null && m.Participant2Id != null
                                          && (m.Participant1Id == guest.Id || m.Participant2Id == guest.Id)).ToList();
        // A walkover counts for its named winner; otherwise the higher score on the guest's side
        // wins. Equal scores fall into losses, since losses are the rest: 3 played with 2 won
        // gives 2–1.
        int wins = played.Count(m => m.IsWalkover ? m.WalkoverWinnerId == guest.Id
            : m.Participant1Id == guest.Id ? m.Score1 > m.Score2 : m.Score2 > m.Score1);
        var preview = new GuestLinkPreview
        {
            Games = played.Count, Wins = wins, Losses = played.Count - wins, Placement = guest.Placement,
            QualificationTarget = AldenoConfiguration.EloQualificationPoints,
        };
        var hand = player?.Hands.FirstOrDefault(h => h.HandType == guest.HandType);
        // A closed window forces append, whatever the player's games.
        if (!GuestLinkRules.Window(t, Now).Open) preview.AppendReason = GuestLinkAppendReason.TournamentTooOld;
        else if (hand is not null && games.Count > 0)
        {
            // The moment of the guest's first game in this tournament.
            var since = games[0].ConfirmDate ?? games[0].SubmitDate;
            // Any kept game of the player's hand confirmed after that moment forces append; games
            // without a confirm date never match, since a comparison with null is false in SQL.
            // Without a hand or without guest games, the mode stays recalculate.
            if (await db.Set<GameModel>().AnyAsync(g => (g.PlayerHand1Id == hand.Id || g.PlayerHand2Id == hand.Id) && g.DiscardedById == null
                                                        && g.ConfirmDate > since, ct))
                preview.AppendReason = GuestLinkAppendReason.PlayerHasLaterGames;
        }
        preview.Mode = preview.AppendReason is null ? GuestLinkMode.Recalculate : GuestLinkMode.Append;
        if (player is null) return (preview, games);

        // A copy, so the simulation never touches the tracked hand; a missing hand starts from
        // DefaultRating, with no games, unrated and without qualification points.
        var sim = new HandModel
        {
            Rating = hand?.Rating ?? HandModel.DefaultRating, Games = hand?.Games ?? 0, IsRated = hand?.IsRated ?? false,
            QualificationPoints = hand?.QualificationPoints ?? 0,
        };
        (preview.PlayerRating, preview.PlayerGames, preview.RatingBefore) = (sim.Rating, player.Hands.Sum(h => h.Games), sim.Rating);
        // Append leaves the copy unchanged, so RatingAfter equals RatingBefore.
        if (preview.Mode == GuestLinkMode.Recalculate)
            foreach (var g in games) Rerate(sim, g, g.PlayerHand1Id == guestHandId);
        preview.RatingAfter = sim.Rating;
        // Qualification points are shown only while the hand is still unrated after the
        // simulation.
        preview.QualificationPoints = sim.IsRated ? null : sim.QualificationPoints;
        return (preview, games);
    }

    /// <summary>Rates the game again for the hand in the guest's place, against the opponent's rating before it; the opponent is left as is.</summary>
    private (int Start, int Delta) Rerate(HandModel hand, GameModel g, bool guestFirst)
    {
        // The opponent hand is read only for IsRated; its rating comes from the start rating
        // stored in the game, so the opponent's later games do not change the result.
        var opponent = guestFirst ? g.PlayerHand2 : g.PlayerHand1;
        // The throwaway game puts the hand on side 1 and the opponent on a new hand, so
        // ApplyRatings cannot reach the opponent's real hand. Scores are turned to the guest's
        // side: a 3:1 game in which the guest was side 2 becomes 1:3.
        var game = new GameModel
        {
            PlayerHand1 = hand,
            PlayerHand2 = new HandModel { Rating = guestFirst ? g.StartRatingPlayer2 : g.StartRatingPlayer1, IsRated = opponent.IsRated },
            Score1 = guestFirst ? g.Score1 : g.Score2, Score2 = guestFirst ? g.Score2 : g.Score1,
        };
        ratings.ApplyRatings(game);
        // The start rating and delta of side 1, which is the hand.
        return (game.StartRatingPlayer1, game.RatingDelta1);
    }
}
