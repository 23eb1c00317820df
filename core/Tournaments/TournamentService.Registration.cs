/*
 * Covers self-service sign-up, the waitlist and the organizer's roster tools. RegisterAsync and
 * JoinWaitlistAsync share SignupError for the status, deadline, access, removal and rating rules,
 * and PlayerAsync to load the player with his hands. Seat puts a player on the roster for both
 * self-registration and waitlist promotion. Waitlist removal and changes to seed rating or the
 * paid flag each go through one shared helper that loads, checks and saves. PreviewLimitCutAsync
 * only works out who would keep a seat under a smaller limit and saves nothing.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>The roster a smaller limit would leave, and how many players would lose their seat.</summary>
public record LimitCutPreview(int Overflow, IReadOnlyList<TournamentParticipantModel> Players);

// Self-registration, the waitlist and the organizer's roster settings before the start.
public partial interface ITournamentService
{
    /// <summary>
    /// PhoneRemembered tells whether the given phone was also stored on the player.
    /// </summary>
    Task<(TournamentParticipantModel? Participant, bool PhoneRemembered, TournamentServiceError? Error)> RegisterAsync(int tournamentId, int playerId,
        HandType handType, bool isAdmin, string? contactPhone, bool rememberPhone, CancellationToken cancellationToken);

    Task<TournamentServiceError?> CancelRegistrationAsync(int tournamentId, int playerId, CancellationToken cancellationToken);

    /// <summary>
    /// Position is the player's place in waitlist order, or 0 when it cannot be found.
    /// </summary>
    Task<(TournamentWaitlistEntryModel? Entry, int Position, TournamentServiceError? Error)> JoinWaitlistAsync(int tournamentId, int playerId,
        HandType handType, string? contactPhone, bool rememberPhone, CancellationToken cancellationToken);

    Task<TournamentServiceError?> LeaveWaitlistAsync(int tournamentId, int playerId, CancellationToken cancellationToken);

    Task<TournamentServiceError?> RemoveFromWaitlistAsync(int tournamentId, int playerId, int requesterId, bool isAdmin, CancellationToken cancellationToken);

    /// <summary>
    /// Computes the seats a smaller limit would keep without changing anything.
    /// </summary>
    Task<(LimitCutPreview Preview, TournamentServiceError? Error)> PreviewLimitCutAsync(int tournamentId, byte maxParticipants, bool? evenOnly,
        TournamentAccess? access, int requesterId, bool isAdmin, CancellationToken cancellationToken);

    /// <summary>
    /// overLimit lets a manager seat the player past MaxParticipants.
    /// </summary>
    Task<(TournamentParticipantModel? Participant, TournamentServiceError? Error)> PromoteFromWaitlistAsync(int tournamentId, int playerId, bool overLimit,
        int requesterId, bool isAdmin, CancellationToken cancellationToken);

    Task<(TournamentParticipantModel?, TournamentServiceError?)> SetParticipantSeedRatingAsync(int tournamentId, int participantId, int? seedRating,
        int playerId, bool isAdmin, CancellationToken cancellationToken);

    Task<(TournamentParticipantModel?, TournamentServiceError?)> SetParticipantPaidAsync(int tournamentId, int participantId, bool paid, int playerId,
        bool isAdmin, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes a declined player's row so the declined list forgets him.
    /// </summary>
    Task<TournamentServiceError?> DropDeclinedAsync(int tournamentId, int playerId, int requesterId, bool isManager, CancellationToken cancellationToken);
}

public partial class TournamentService
{
    /// <summary>
    /// Why the player may not sign up himself: registration runs while the tournament is published (a ladder also while it
    /// runs, unless its registration is locked or off) and before the deadline; a closed tournament is built by its
    /// organizer; a removed player stays out; the player's hand must meet the rating rules.
    /// </summary>
    private TournamentServiceError? SignupError(TournamentModel t, PlayerModel player, HandType handType, bool isAdmin)
    {
        // && binds tighter than ||, so Ready opens any type, while InProgress opens only a ladder
        // whose LadderRegMode is unset, Open or SelfOnly.
        bool open = t.Status == TournamentStatus.Ready || t.TournamentType == TournamentType.Ladder && t.Status == TournamentStatus.InProgress
            && t.LadderRegMode is null or LadderRegMode.Open or LadderRegMode.SelfOnly;
        // A null deadline compares false, so a tournament without a deadline is never closed by
        // it.
        if (!open || t.RegistrationDeadline < Now) return TournamentServiceError.RegistrationClosed;
        // Only admins get past a closed tournament here.
        if (t.Access == TournamentAccess.Closed && !isAdmin) return TournamentServiceError.ClosedTournament;
        var row = t.Participants.FirstOrDefault(p => p.PlayerId == player.Id);
        // A removed row blocks sign-up for good, while a left or declined row passes on to the
        // rating check and Seat reuses it.
        if (row is { RemovedAt: not null }) return TournamentServiceError.ParticipantRemovedFromTournament;
        if (row is { IsActive: true }) return TournamentServiceError.AlreadyRegistered;
        // The hand checked is the one HandOf resolves, so Unknown is judged on the player's best
        // rated hand. A player without hands resolves to Left, is rated at DefaultRating, and
        // fails OnlyRated.
        var hand = player.Hands.FirstOrDefault(h => h.HandType == HandOf(player, handType));
        int rating = hand?.Rating ?? HandModel.DefaultRating;
        if (rating < t.MinRating || rating > t.MaxRating || t.OnlyRated && hand is not { IsRated: true }) return TournamentServiceError.RatingOutOfBounds;
        return null;
    }

    /// <summary>
    /// Counts the active rows, the measure every capacity check compares with MaxParticipants.
    /// </summary>
    private static int ActiveCount(TournamentModel t) => t.Participants.Count(p => p.IsActive);

    /// <summary>
    /// Unlike the FirstAsync in AddParticipantAsync, an unknown id gives null, which the callers
    /// turn into an error.
    /// </summary>
    private Task<PlayerModel?> PlayerAsync(int playerId, CancellationToken ct) =>
        db.Set<PlayerModel>().Include(p => p.Hands).Include(p => p.Images).FirstOrDefaultAsync(p => p.Id == playerId, ct);

    /// <summary>Seats the player: a row he left or declined earlier is taken up again; he leaves the waitlist.</summary>
    private TournamentParticipantModel Seat(TournamentModel t, PlayerModel player, HandType handType, string? contactPhone)
    {
        // Whatever state the player's old row is in, that row is reused, so he never gets a second
        // row in one tournament.
        var participant = t.Participants.FirstOrDefault(p => p.PlayerId == player.Id);
        if (participant is null) t.Participants.Add(participant = new TournamentParticipantModel { PlayerId = player.Id, Player = player });
        (participant.DeclinedAt, participant.LeftAt, participant.RemovedAt) = (null, null, null);
        (participant.HandType, participant.RegisteredAt, participant.IsSelfRegistered) = (HandOf(player, handType), Now, true);
        // The player signs up himself, so his entry stands confirmed.
        (participant.Confirmed, participant.ContactPhone) = (true, contactPhone);
        // Seating ends any wait, so the waitlist entry goes in the same change.
        t.Waitlist.RemoveAll(w => w.PlayerId == player.Id);
        return participant;
    }

    public async Task<(TournamentParticipantModel? Participant, bool PhoneRemembered, TournamentServiceError? Error)> RegisterAsync(int tournamentId,
        int playerId, HandType handType, bool isAdmin, string? contactPhone, bool rememberPhone, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        var player = await PlayerAsync(playerId, cancellationToken);
        // A missing tournament or a missing player both report TournamentNotFound.
        if (t is null || player is null) return (null, false, TournamentServiceError.TournamentNotFound);
        // An even-only ladder does not take players through this call.
        if (t.TournamentType == TournamentType.Ladder && t.LadderEvenOnly) return (null, false, TournamentServiceError.WrongSignupChannel);
        if (SignupError(t, player, handType, isAdmin) is { } error) return (null, false, error);
        // Capacity is checked after the signup rules; with MaxParticipants null the comparison is
        // false and there is no limit.
        if (ActiveCount(t) >= t.MaxParticipants) return (null, false, TournamentServiceError.TournamentFull);
        var participant = Seat(t, player, handType, contactPhone);
        // The phone is remembered only when one was given; the returned flag says whether it was.
        bool remember = rememberPhone && contactPhone is not null;
        if (remember) player.ContactPhone = contactPhone;
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (participant, remember, null);
    }

    /// <summary>The player leaves before the start; his row stays, marked as left.</summary>
    public async Task<TournamentServiceError?> CancelRegistrationAsync(int tournamentId, int playerId, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return TournamentServiceError.TournamentNotFound;
        // After the start, leaving goes through RemoveParticipantAsync rather than here.
        if (!BeforeStart(t)) return TournamentServiceError.CancellationClosed;
        var participant = t.Participants.FirstOrDefault(p => p.PlayerId == playerId && p.IsActive);
        if (participant is null) return TournamentServiceError.ParticipantNotFound;
        // The row stays, stamped with LeftAt, so a later sign-up takes it up again through Seat.
        participant.LeftAt = Now;
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return null;
    }

    /// <summary>Only a full tournament has a waitlist; joining again keeps the first place in it.</summary>
    public async Task<(TournamentWaitlistEntryModel? Entry, int Position, TournamentServiceError? Error)> JoinWaitlistAsync(int tournamentId, int playerId,
        HandType handType, string? contactPhone, bool rememberPhone, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        var player = await PlayerAsync(playerId, cancellationToken);
        if (t is null || player is null) return (null, 0, TournamentServiceError.TournamentNotFound);
        if (SignupError(t, player, handType, false) is { } error) return (null, 0, error);
        var entry = t.Waitlist.FirstOrDefault(w => w.PlayerId == playerId);
        if (entry is null)
        {
            // A new entry needs a full roster; with no limit or a free seat the player should
            // register instead.
            if (t.MaxParticipants is null || ActiveCount(t) < t.MaxParticipants) return (null, 0, TournamentServiceError.NoVacancyToWait);
            // JoinedAt is set only when the entry is created, so joining again keeps the first
            // place.
            t.Waitlist.Add(entry = new TournamentWaitlistEntryModel { PlayerId = playerId, Player = player, JoinedAt = Now });
        }
        (entry.HandType, entry.ContactPhone) = (HandOf(player, handType), contactPhone);
        if (rememberPhone && contactPhone is not null) player.ContactPhone = contactPhone;
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        // The position comes from TournamentWaitlistOrder; 0 stands for none found.
        return (entry, TournamentWaitlistOrder.PositionOf(t.Waitlist, playerId) ?? 0, null);
    }

    /// <summary>
    /// Any player may leave his own entry, so the permission check always passes.
    /// </summary>
    public Task<TournamentServiceError?> LeaveWaitlistAsync(int tournamentId, int playerId, CancellationToken cancellationToken) =>
        DropWaitlistEntryAsync(tournamentId, playerId, _ => true, cancellationToken);

    /// <summary>
    /// Only an admin or a manager of the tournament may drop another player's entry.
    /// </summary>
    public Task<TournamentServiceError?> RemoveFromWaitlistAsync(int tournamentId, int playerId, int requesterId, bool isAdmin,
        CancellationToken cancellationToken) => DropWaitlistEntryAsync(tournamentId, playerId, t => isAdmin || t.IsManagedBy(requesterId), cancellationToken);

    private async Task<TournamentServiceError?> DropWaitlistEntryAsync(int tournamentId, int playerId, Func<TournamentModel, bool> allowed, CancellationToken ct)
    {
        var t = await LoadAsync(tournamentId, ct);
        if (t is null) return TournamentServiceError.TournamentNotFound;
        if (!allowed(t)) return TournamentServiceError.OrganizerOnly;
        // RemoveAll returns how many entries went away, so 0 means the player was not waiting.
        if (t.Waitlist.RemoveAll(w => w.PlayerId == playerId) == 0) return TournamentServiceError.WaitlistEntryNotFound;
        await SaveAsync(t, TournamentChange.Participants, ct);
        return null;
    }

    /// <summary>
    /// The active players in the order they took their seats, cut at the new limit (an even-only ladder keeps an even
    /// number). Who keeps a seat does not depend on the access. Nothing is saved.
    /// </summary>
    public async Task<(LimitCutPreview Preview, TournamentServiceError? Error)> PreviewLimitCutAsync(int tournamentId, byte maxParticipants, bool? evenOnly,
        TournamentAccess? access, int requesterId, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        // Errors come with a null preview, so callers read Preview only when Error is null.
        if (t is null) return (null!, TournamentServiceError.TournamentNotFound);
        if (!isAdmin && !t.IsManagedBy(requesterId)) return (null!, TournamentServiceError.OrganizerOnly);
        // Seat order is by RegisteredAt, with Id breaking ties between equal times.
        var active = t.Participants.Where(p => p.IsActive).OrderBy(p => p.RegisteredAt).ThenBy(p => p.Id).ToList();
        // Example: 7 active players and a limit of 6 keep 6 and report an overflow of 1.
        int keep = Math.Min(active.Count, maxParticipants);
        // An even-only ladder drops an odd last seat: 5 active under a limit of 6 keep 4, an
        // overflow of 1. The given evenOnly overrides the stored setting.
        if (t.TournamentType == TournamentType.Ladder && (evenOnly ?? t.LadderEvenOnly)) keep -= keep % 2;
        return (new LimitCutPreview(active.Count - keep, active.Take(keep).ToList()), null);
    }

    public async Task<(TournamentParticipantModel? Participant, TournamentServiceError? Error)> PromoteFromWaitlistAsync(int tournamentId, int playerId,
        bool overLimit, int requesterId, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound);
        if (!isAdmin && !t.IsManagedBy(requesterId)) return (null, TournamentServiceError.OrganizerOnly);
        // Promotion is only possible before the start.
        if (!BeforeStart(t)) return (null, TournamentServiceError.TournamentAlreadyStarted);
        var entry = t.Waitlist.FirstOrDefault(w => w.PlayerId == playerId);
        // An entry whose player is not loaded counts as not found.
        if (entry?.Player is null) return (null, TournamentServiceError.WaitlistEntryNotFound);
        // Without overLimit a full roster refuses; a null MaxParticipants is never full.
        if (!overLimit && ActiveCount(t) >= t.MaxParticipants) return (null, TournamentServiceError.RosterFull);
        // Seat takes the hand and phone saved on the entry and marks the row self-registered and
        // confirmed, then removes the entry.
        var participant = Seat(t, entry.Player, entry.HandType, entry.ContactPhone);
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (participant, null);
    }

    public async Task<(TournamentParticipantModel?, TournamentServiceError?)> SetParticipantSeedRatingAsync(int tournamentId, int participantId,
        int? seedRating, int playerId, bool isAdmin, CancellationToken cancellationToken) =>
        await ChangeParticipantAsync(tournamentId, participantId, playerId, isAdmin, (t, p) =>
        {
            if (!BeforeStart(t)) return TournamentServiceError.AlreadyStartedOrDone;
            // The seed follows the guest rule: null or 100 through 3000.
            if (seedRating is < 100 or > 3000) return TournamentServiceError.InvalidSeedRating;
            p.SeedRating = seedRating;
            return null;
        }, cancellationToken);

    public async Task<(TournamentParticipantModel?, TournamentServiceError?)> SetParticipantPaidAsync(int tournamentId, int participantId, bool paid,
        int playerId, bool isAdmin, CancellationToken cancellationToken) =>
        await ChangeParticipantAsync(tournamentId, participantId, playerId, isAdmin, (t, p) =>
        {
            // The paid flag may change at any time except after cancellation, even once the
            // tournament has finished.
            if (t.Status == TournamentStatus.Cancelled) return TournamentServiceError.AlreadyStartedOrDone;
            p.Paid = paid;
            return null;
        }, cancellationToken);

    /// <summary>A manager's change of one participant of the tournament.</summary>
    private async Task<(TournamentParticipantModel?, TournamentServiceError?)> ChangeParticipantAsync(int tournamentId, int participantId, int playerId,
        bool isAdmin, Func<TournamentModel, TournamentParticipantModel, TournamentServiceError?> change, CancellationToken ct)
    {
        var t = await LoadAsync(tournamentId, ct);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound);
        // The participant is found before the permission check, and inactive rows are included.
        var participant = t.Participants.FirstOrDefault(p => p.Id == participantId);
        if (participant is null) return (null, TournamentServiceError.ParticipantNotFound);
        if (!isAdmin && !t.IsManagedBy(playerId)) return (null, TournamentServiceError.NotAuthorized);
        // An error from change skips the save; both callers check before they assign.
        if (change(t, participant) is { } error) return (null, error);
        await SaveAsync(t, TournamentChange.Participants, ct);
        return (participant, null);
    }

    /// <summary>Deletes the row of a player who declined, so that the declined list forgets him.</summary>
    public async Task<TournamentServiceError?> DropDeclinedAsync(int tournamentId, int playerId, int requesterId, bool isManager,
        CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return TournamentServiceError.TournamentNotFound;
        // Whether the requester manages the tournament is decided by the caller and passed in as
        // isManager.
        if (!isManager) return TournamentServiceError.NotAuthorized;
        if (!BeforeStart(t)) return TournamentServiceError.TournamentAlreadyStarted;
        // Only a row stamped DeclinedAt matches; active, left or removed rows are not touched.
        var row = t.Participants.FirstOrDefault(p => p.PlayerId == playerId && p.DeclinedAt != null);
        if (row is null) return TournamentServiceError.DeclinedNotFound;
        t.Participants.Remove(row);
        // Removing the row from both the collection and the context deletes it on save, so a later
        // sign-up creates a new row.
        db.Remove(row);
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return null;
    }
}
