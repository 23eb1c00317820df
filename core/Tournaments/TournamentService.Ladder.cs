/*
 * Ladder operations of the tournament service. Every entry goes through LadderAsync, changes the
 * tracked tournament and ends in one SaveAsync whose change kind says what moved. Newcomers are
 * seated by SeatOnLadder or queued. Start opens the ladder, called by a manager or by
 * RunLadderTimersAsync. Records are checked by Pending and closed by Decide, and
 * RegisterLadderGames turns the counting ones into rated games through the ratings service, both
 * at the finish and for decisions after it. Settings changes share ChangeLadderAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>
/// Ladders: players sign up themselves (an even-only ladder seats them two at a time), record their results against each
/// other and the opponent confirms or rejects each record. Confirmed records go into the ratings when the ladder finishes,
/// one rated game per recorder and opponent, as the registration mode says.
/// </summary>
public partial class TournamentService
{
    /// <summary>
    /// The single gate of every ladder call: a missing tournament gives NotFound, and another
    /// tournament type gives NotALadder.
    /// </summary>
    private async Task<(TournamentModel?, TournamentServiceError?)> LadderAsync(int tournamentId, CancellationToken ct) =>
        await LoadAsync(tournamentId, ct) is not { } t ? (null, TournamentServiceError.NotFound)
        : t.TournamentType != TournamentType.Ladder ? (null, TournamentServiceError.NotALadder) : (t, null);

    public async Task<(LadderRegistration?, TournamentServiceError?)> RegisterForLadderAsync(int tournamentId, int playerId, HandType handType, bool isAdmin,
        string? contactPhone, bool rememberPhone, CancellationToken cancellationToken)
    {
        var (t, error) = await LadderAsync(tournamentId, cancellationToken);
        if (t is null) return (null, error);
        // With no registration deadline, the lifted comparison with null is false, so registration
        // stays open while the ladder is ready or running.
        if (t.Status is not (TournamentStatus.Ready or TournamentStatus.InProgress) || t.RegistrationDeadline < Now)
            return (null, TournamentServiceError.NotRegistrationPhase);
        // A closed ladder takes only registrations made by an admin.
        if (t.Access == TournamentAccess.Closed && !isAdmin) return (null, TournamentServiceError.ClosedTournament);
        // Any earlier row of the player, active or not.
        var row = t.Participants.FirstOrDefault(p => p.PlayerId == playerId);
        // A removed player cannot come back through self-registration.
        if (row is { RemovedAt: not null }) return (null, TournamentServiceError.Removed);
        if (row is { IsActive: true } || t.Waitlist.Any(w => w.PlayerId == playerId)) return (null, TournamentServiceError.AlreadyRegistered);
        // FirstAsync throws when the player does not exist.
        var player = await db.Set<PlayerModel>().Include(p => p.Hands).Include(p => p.Images).FirstAsync(p => p.Id == playerId, cancellationToken);
        var hand = HandOf(player, handType);
        var playerHand = player.Hands.FirstOrDefault(h => h.HandType == hand);
        // A player without a hand of this type is judged at the default rating.
        int rating = playerHand?.Rating ?? HandModel.DefaultRating;
        // && binds tighter than ||: a rating outside the range refuses, and so does a rated-only
        // ladder when the hand is missing or unrated.
        if (rating < t.MinRating || rating > t.MaxRating || t.OnlyRated && playerHand is not { IsRated: true })
            return (null, TournamentServiceError.RatingOutOfRange);
        // The phone goes on the profile only when asked; it is kept on the seat or waitlist entry
        // either way.
        if (rememberPhone && contactPhone is not null) player.ContactPhone = contactPhone;

        // An even-only ladder seats a newcomer only with the first player waiting in the queue, and only where two seats are free.
        int free = t.MaxParticipants is byte max ? max - t.Participants.Count(p => p.IsActive) : int.MaxValue;
        // The partner is taken in queue order, skipping deferred entries; other ladders need no
        // partner.
        var partner = t.LadderEvenOnly ? TournamentWaitlistOrder.InQueueOrder(t.Waitlist).FirstOrDefault(w => !w.Deferred) : null;
        // Without a seat limit, free is int.MaxValue. With a limit of 16 and 15 active seats, an
        // even-only ladder queues the newcomer while a normal one seats him; the first even-only
        // registrant with an empty queue also waits for a partner.
        if (t.LadderEvenOnly ? partner is null || free < 2 : free < 1)
        {
            var entry = new TournamentWaitlistEntryModel { PlayerId = playerId, Player = player, HandType = hand, JoinedAt = Now, ContactPhone = contactPhone };
            t.Waitlist.Add(entry);
            await SaveAsync(t, TournamentChange.Participants, cancellationToken);
            // The position is 0 when the player is not found in the queue.
            return (new(LadderRegistrationStatus.Waitlisted, null, entry, TournamentWaitlistOrder.PositionOf(t.Waitlist, playerId) ?? 0, null, LadderPairSeats(t)), null);
        }
        var participant = SeatOnLadder(t, player, hand, contactPhone);
        TournamentParticipantModel? paired = null;
        if (partner is not null)
        {
            // The partner leaves the queue and takes a seat with the hand and phone he queued
            // with.
            t.Waitlist.Remove(partner);
            paired = SeatOnLadder(t, partner.Player!, partner.HandType, partner.ContactPhone);
        }
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (new(LadderRegistrationStatus.Registered, participant, null, 0, paired), null);
    }

    /// <summary>
    /// The player's seat (a row left earlier is taken again). A running ladder cannot ask for a confirmation, and before the start
    /// it is awaited only where a registration deadline asks for one.
    /// </summary>
    private TournamentParticipantModel SeatOnLadder(TournamentModel t, PlayerModel player, HandType hand, string? phone)
    {
        // Reusing an existing row keeps its id, so records that point to that participant still
        // match him.
        var p = t.Participants.FirstOrDefault(x => x.PlayerId == player.Id);
        if (p is null) t.Participants.Add(p = new TournamentParticipantModel { PlayerId = player.Id, Player = player });
        (p.DeclinedAt, p.LeftAt, p.HandType, p.RegisteredAt, p.IsSelfRegistered, p.ContactPhone) = (null, null, hand, Now, true, phone);
        // For example, a ready ladder with a registration deadline seats the player unconfirmed,
        // and Start refuses until he is confirmed.
        p.Confirmed = t.Status == TournamentStatus.InProgress || t.RegistrationDeadline is null;
        return p;
    }

    /// <summary>
    /// The count and minimum come back with a refusal too, so the caller can say how many are
    /// missing.
    /// </summary>
    public async Task<(TournamentModel?, TournamentServiceError?, int Count, int Min)> StartLadderAsync(int tournamentId, int userId, bool isAdmin,
        CancellationToken cancellationToken)
    {
        var (t, error) = await LadderAsync(tournamentId, cancellationToken);
        if (t is null) return (null, error, 0, 0);
        if (!isAdmin && !t.IsManagedBy(userId)) return (null, TournamentServiceError.NotOrganizer, 0, 0);
        var (refused, count, min) = Start(t);
        if (refused is not null) return (null, refused, count, min);
        await SaveAsync(t, TournamentChange.Status, cancellationToken);
        return (t, null, count, min);
    }

    /// <summary>Starts a ladder before its start with enough confirmed participants and seats them as its seating mode says.</summary>
    private (TournamentServiceError?, int Count, int Min) Start(TournamentModel t)
    {
        if (!BeforeStart(t)) return (TournamentServiceError.InvalidState, 0, 0);
        var active = t.Participants.Where(p => p.IsActive).ToList();
        // The minimum is at least two, whatever the setting: a MinParticipants of 1 or none gives
        // 2.
        int min = Math.Max((int)(t.MinParticipants ?? 2), 2);
        if (active.Count < min) return (TournamentServiceError.NotEnoughParticipants, active.Count, min);
        // The draw is made only after both checks pass, so a refusal changes nothing.
        if (active.Any(p => !p.Confirmed)) return (TournamentServiceError.NotAllParticipantsConfirmed, active.Count, min);
        (t.Status, t.StartedAt, t.LadderDraw) = (TournamentStatus.InProgress, Now, LadderRules.Draw(t));
        return (null, active.Count, min);
    }

    /// <summary>A manager's change of the ladder's settings; the change returns its refusal.</summary>
    private async Task<(TournamentModel?, TournamentServiceError?)> ChangeLadderAsync(int tournamentId, int userId, bool isAdmin,
        Func<TournamentModel, TournamentServiceError?> change, CancellationToken ct)
    {
        // Only managers and admins change settings, and a refusal returns before any save. Each
        // change checks before it sets, so a refused change leaves the tournament as it was.
        var (t, error) = await LadderAsync(tournamentId, ct);
        if (t is null) return (null, error);
        if (!isAdmin && !t.IsManagedBy(userId)) return (null, TournamentServiceError.NotOrganizer);
        if (change(t) is { } refused) return (null, refused);
        await SaveAsync(t, TournamentChange.Settings, ct);
        return (t, null);
    }

    public Task<(TournamentModel?, TournamentServiceError?)> SetLadderAutoStartAsync(int tournamentId, int userId, bool isAdmin, bool autoStart,
        CancellationToken cancellationToken) => ChangeLadderAsync(tournamentId, userId, isAdmin, t =>
    {
        if (!BeforeStart(t)) return TournamentServiceError.InvalidState;
        t.LadderAutoStart = autoStart;
        return null;
    }, cancellationToken);

    public Task<(TournamentModel?, TournamentServiceError?)> SetLadderAutoConfirmAsync(int tournamentId, int userId, bool isAdmin, byte? autoConfirmDays,
        CancellationToken cancellationToken) => ChangeLadderAsync(tournamentId, userId, isAdmin, t =>
    {
        // Only off, 1 or 3 days are accepted.
        if (autoConfirmDays is not (null or 1 or 3)) return TournamentServiceError.InvalidAutoConfirmDays;
        // Allowed while running and after the finish, since the timers confirm records in finished
        // ladders too.
        if (t.Status == TournamentStatus.Cancelled) return TournamentServiceError.InvalidState;
        t.LadderAutoConfirmDays = autoConfirmDays;
        return null;
    }, cancellationToken);

    public Task<(TournamentModel?, TournamentServiceError?)> UpdateLadderRulesAsync(int tournamentId, int userId, bool isAdmin, byte? setsInMatch,
        bool? balance, bool? tiebreak, LadderSeatingMode? seating, CancellationToken cancellationToken) => ChangeLadderAsync(tournamentId, userId, isAdmin, t =>
    {
        // A null count passes this test and keeps the current value; the range test comes before
        // the state test.
        if (setsInMatch is < 1 or > 5) return TournamentServiceError.SetsInMatchOutOfRange;
        if (!BeforeStart(t)) return TournamentServiceError.InvalidState;
        t.SetsInMatch = setsInMatch ?? t.SetsInMatch;
        t.LadderBalance = balance ?? t.LadderBalance;
        t.LadderTiebreak = tiebreak ?? t.LadderTiebreak;
        t.LadderSeating = seating ?? t.LadderSeating;
        return null;
    }, cancellationToken);

    /// <summary>
    /// The organizer, an admin or a co-organizer allowed to finish ends the running ladder. Given auto-confirm days replace the
    /// set ones; the confirmed records go into the ratings as the registration mode says.
    /// </summary>
    public async Task<(TournamentModel?, TournamentServiceError?)> FinishLadderAsync(int tournamentId, int userId, bool isAdmin, byte? autoConfirmDays,
        LadderRegMode regMode, CancellationToken cancellationToken)
    {
        var (t, error) = await LadderAsync(tournamentId, cancellationToken);
        if (t is null) return (null, error);
        var co = t.CoOrganizers.FirstOrDefault(c => c.PlayerId == userId);
        // A co-organizer without the right to finish gets NotAuthorized; any other outsider gets
        // NotOrganizer.
        if (!isAdmin && t.OrganizerId != userId && co is not { CanFinish: true })
            return (null, co is null ? TournamentServiceError.NotOrganizer : TournamentServiceError.NotAuthorized);
        if (t.Status != TournamentStatus.InProgress) return (null, TournamentServiceError.NotInProgress);
        // Checked after the status test but before any change, so a refused finish leaves the
        // ladder running.
        if (autoConfirmDays is not (null or 1 or 3)) return (null, TournamentServiceError.InvalidAutoConfirmDays);
        (t.Status, t.ResultsPublishedAt, t.LadderRegMode) = (TournamentStatus.Finished, Now, regMode);
        // A null keeps the days already set.
        t.LadderAutoConfirmDays = autoConfirmDays ?? t.LadderAutoConfirmDays;
        // The records that count at the finish are registered now; records decided later are
        // registered by Decide, which passes false where this call passes true.
        RegisterLadderGames(t, t.LadderGames.Where(r => LadderRules.Registers(regMode, r, true)));
        await SaveAsync(t, TournamentChange.Status, cancellationToken);
        return (t, null);
    }

    public async Task<(List<TournamentLadderGameModel>?, TournamentServiceError?)> RecordLadderGamesAsync(int tournamentId, int recorderPlayerId,
        IReadOnlyList<LadderEntry> entries, CancellationToken cancellationToken)
    {
        var (t, error) = await LadderAsync(tournamentId, cancellationToken);
        if (t is null) return (null, error);
        if (t.Status != TournamentStatus.InProgress) return (null, TournamentServiceError.NotInProgress);
        // Only an active, confirmed participant records.
        var recorder = t.Participants.FirstOrDefault(p => p.PlayerId == recorderPlayerId && p.IsActive && p.Confirmed);
        if (recorder is null) return (null, TournamentServiceError.RecorderNotParticipant);
        // All entries are checked before any is added, so one bad entry refuses the whole batch.
        foreach (var e in entries)
        {
            // The opponent must be another active seat; his confirmation is not required.
            if (!t.Participants.Any(p => p.Id == e.OpponentParticipantId && p.Id != recorder.Id && p.IsActive))
                return (null, TournamentServiceError.OpponentNotParticipant);
            // Each side must be 0 to 99, with at least one set in all: 0:0 is refused, 0:1 passes.
            if (e.SetsMine is < 0 or > 99 || e.SetsOpponent is < 0 or > 99 || e.SetsMine + e.SetsOpponent < 1)
                return (null, TournamentServiceError.InvalidSetsNeeded);
        }
        // Each entry becomes its own record awaiting the opponent.
        var recorded = entries.Select(e => new TournamentLadderGameModel
        {
            RecordedByParticipantId = recorder.Id, OpponentParticipantId = e.OpponentParticipantId, SetsRecorder = e.SetsMine,
            SetsOpponent = e.SetsOpponent, CreatedAt = Now, Status = LadderGameStatus.Recorded,
        }).ToList();
        t.LadderGames.AddRange(recorded);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (recorded, null);
    }

    /// <summary>A pending record addressed to the player (the author's when <paramref name="author"/>), or the refusal.</summary>
    private static (TournamentLadderGameModel?, TournamentServiceError?) Pending(TournamentModel t, int gameId, int playerId, bool author)
    {
        var game = t.LadderGames.FirstOrDefault(g => g.Id == gameId);
        if (game is null) return (null, TournamentServiceError.LadderGameNotFound);
        // The author acts on his own records, and the opponent on those addressed to him.
        int side = author ? game.RecordedByParticipantId : game.OpponentParticipantId;
        if (!t.Participants.Any(p => p.Id == side && p.PlayerId == playerId)) return (null, TournamentServiceError.NotGameOpponent);
        if (game.Status != LadderGameStatus.Recorded) return (null, TournamentServiceError.GameNotPending);
        // The state test comes last, so a wrong player or a decided record is reported first.
        if (t.Status is not (TournamentStatus.InProgress or TournamentStatus.Finished)) return (null, TournamentServiceError.InvalidState);
        return (game, null);
    }

    /// <summary>Decides the records; a finished ladder registers the confirmed ones as its registration mode says.</summary>
    private void Decide(TournamentModel t, IReadOnlyList<TournamentLadderGameModel> records, LadderGameStatus status, LadderRejectReason? reason = null)
    {
        // A confirmation leaves the reject reason null.
        foreach (var r in records) (r.Status, r.RejectReason, r.DecidedAt) = (status, reason, Now);
        // A running ladder only marks the records; they are rated when it finishes.
        if (t.Status == TournamentStatus.Finished)
            RegisterLadderGames(t, records.Where(r => LadderRules.Registers(t.LadderRegMode, r, false)));
    }

    public async Task<(TournamentLadderGameModel?, TournamentServiceError?)> ConfirmLadderGameAsync(int tournamentId, int gameId, int playerId,
        CancellationToken cancellationToken)
    {
        var (t, error) = await LadderAsync(tournamentId, cancellationToken);
        if (t is null) return (null, error);
        // Only the opponent confirms; the author cannot.
        var (game, refused) = Pending(t, gameId, playerId, false);
        if (game is null) return (null, refused);
        Decide(t, [game], LadderGameStatus.Confirmed);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (game, null);
    }

    public async Task<(TournamentLadderGameModel?, TournamentServiceError?)> RejectLadderGameAsync(int tournamentId, int gameId, int playerId,
        LadderRejectReason reason, CancellationToken cancellationToken)
    {
        var (t, error) = await LadderAsync(tournamentId, cancellationToken);
        if (t is null) return (null, error);
        var (game, refused) = Pending(t, gameId, playerId, false);
        if (game is null) return (null, refused);
        Decide(t, [game], LadderGameStatus.Rejected, reason);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (game, null);
    }

    public async Task<(IEnumerable<TournamentLadderGameModel>?, TournamentServiceError?)> ConfirmAllLadderRecordsAsync(int tournamentId, int playerId,
        CancellationToken cancellationToken)
    {
        var (t, error) = await LadderAsync(tournamentId, cancellationToken);
        if (t is null) return (null, error);
        if (t.Status is not (TournamentStatus.InProgress or TournamentStatus.Finished)) return (null, TournamentServiceError.InvalidState);
        // Every row of the player in this ladder.
        var mine = t.Participants.Where(p => p.PlayerId == playerId).Select(p => p.Id).ToList();
        // All records still pending against him, oldest first by id.
        var games = t.LadderGames.Where(g => g.Status == LadderGameStatus.Recorded && mine.Contains(g.OpponentParticipantId)).OrderBy(g => g.Id).ToList();
        // With nothing pending, the empty list comes back without a save.
        if (games.Count == 0) return (games, null);
        Decide(t, games, LadderGameStatus.Confirmed);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (games, null);
    }

    /// <summary>The author takes back a pending record: it stays in the list as void.</summary>
    public async Task<TournamentServiceError?> WithdrawLadderGameAsync(int tournamentId, int gameId, int playerId, CancellationToken cancellationToken)
    {
        var (t, error) = await LadderAsync(tournamentId, cancellationToken);
        if (t is null) return error;
        // Only the author withdraws.
        var (game, refused) = Pending(t, gameId, playerId, true);
        if (game is null) return refused;
        (game.Status, game.DecidedAt) = (LadderGameStatus.Void, Now);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return null;
    }

    /// <summary>
    /// One rated game for each recorder and opponent of the given records that count and are not registered yet: the recorder's
    /// hand is player 1, the scores are the sets summed from the recorder's side.
    /// </summary>
    private void RegisterLadderGames(TournamentModel t, IEnumerable<TournamentLadderGameModel> records)
    {
        // One game per ordered pair: records of A against B form one game, and records of B
        // against A form another. For example, A's records 3:1 and 2:3 against B give a game 5:4
        // with A as player 1. The groups are built in full before the loop assigns games.
        foreach (var side in records.Where(LadderPairing.AwaitsRegistration).GroupBy(r => (r.RecordedByParticipantId, r.OpponentParticipantId)).ToList())
        {
            var recorder = t.Participants.First(p => p.Id == side.Key.RecordedByParticipantId);
            var opponent = t.Participants.First(p => p.Id == side.Key.OpponentParticipantId);
            // The game is dated from the earliest record and marked confirmed by both sides now,
            // since the records were already decided.
            var game = new GameModel
            {
                PlayerHand1 = LadderHand(recorder), PlayerHand2 = LadderHand(opponent), Score1 = side.Sum(r => r.SetsRecorder),
                Score2 = side.Sum(r => r.SetsOpponent), SubmitDate = side.Min(r => r.CreatedAt), ConfirmDate = Now, IsConfirmed1 = true,
                IsConfirmed2 = true, TournamentId = t.Id,
            };
            ratings.ApplyRatings(game);
            // Every record of the pair points to the one game.
            foreach (var r in side) r.Game = game;
        }
    }

    /// <summary>The participant's hand of the type he plays the ladder with, made when missing.</summary>
    private static HandModel LadderHand(TournamentParticipantModel p)
    {
        var player = p.Player!;
        var hand = player.Hands.FirstOrDefault(h => h.HandType == p.HandType);
        // A missing hand is made with the hand type the participant plays the ladder with.
        if (hand is null) player.Hands.Add(hand = new HandModel { HandType = p.HandType, Player = player });
        // A found hand gets its player set when it has none.
        hand.Player ??= player;
        return hand;
    }

    /// <summary>
    /// The timed ladder rules: a published ladder with auto-start starts at its start date when it can; pending records older than
    /// the ladder's auto-confirm days are confirmed.
    /// </summary>
    public async Task RunLadderTimersAsync(CancellationToken cancellationToken)
    {
        // One moment serves the query and every auto-confirm test of this run.
        var now = Now;
        // An untracked query of ids only: ready ladders with auto-start whose start date has
        // passed, and running or finished ones with auto-confirm days and at least one pending
        // record.
        var due = await db.Set<TournamentModel>().AsNoTracking()
            .Where(t => t.TournamentType == TournamentType.Ladder
                        && (t.Status == TournamentStatus.Ready && t.LadderAutoStart && t.StartDate <= now
                            || (t.Status == TournamentStatus.InProgress || t.Status == TournamentStatus.Finished) && t.LadderAutoConfirmDays != null
                            && t.LadderGames.Any(g => g.Status == LadderGameStatus.Recorded)))
            .Select(t => t.Id).ToListAsync(cancellationToken);
        foreach (var id in due)
        {
            // Each ladder is loaded into an empty change tracker, so nothing tracked for one
            // ladder is saved with the next.
            db.ChangeTracker.Clear();
            var t = (await LoadAsync(id, cancellationToken))!;
            if (t.Status == TournamentStatus.Ready)
            {
                // A refused start is logged and skipped; the ladder stays due and is tried again
                // on the next run.
                if (Start(t) is ({ } refused, var count, var min))
                {
                    logger.LogInformation("Ladder {Id} cannot start by itself: {Reason} ({Count} of {Min})", id, refused, count, min);
                    continue;
                }
                await SaveAsync(t, TournamentChange.Status, cancellationToken);
                continue;
            }
            // Only the pending records whose auto-confirm time has come, as LadderRules judges it.
            var pending = t.LadderGames.Where(g => LadderRules.AutoConfirmDue(t, g, now)).ToList();
            // When none are due yet, nothing is saved.
            if (pending.Count == 0) continue;
            Decide(t, pending, LadderGameStatus.AutoConfirmed);
            await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        }
    }
}
