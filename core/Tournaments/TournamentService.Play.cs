/*
 * Takes a tournament from its start to its end or cancellation, and moves single matches from
 * Called to Playing and from a reported result to Completed. StartTournamentAsync checks the
 * roster, fixes type, tables and schema, and lets TournamentScheduler create the first matches.
 * ConfirmScoreAsync completes a reported match and turns it into a rated GameModel through
 * RegisterGame and the ratings service. RescheduleAsync then links playoff matches, advances
 * winners and calls queued matches to free tables. CancelTournamentAsync and CancelMatchAsync take
 * rated games back through AnnulAsync, which reverses the rating deltas on both hands. Each public
 * method ends with one SaveAsync tagged with the kind of change.
 */
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

public partial class TournamentService
{
    /// <summary>
    /// Once the roster has been read, every result carries the active count and the minimum, so a
    /// caller can explain NotEnoughParticipants; earlier returns give 0 for both.
    /// </summary>
    public async Task<(TournamentModel? Started, TournamentServiceError? Error, int ParticipantCount, int MinParticipants)> StartTournamentAsync(int tournamentId,
        int playerId, byte tablesCount, TournamentType tournamentType, TournamentSchema? schema, bool? autoCallEnabled, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        // A missing tournament and one already past the start both report InvalidStatus.
        if (t is null || !BeforeStart(t)) return (null, TournamentServiceError.InvalidStatus, 0, 0);
        // A ladder never starts here, whether the stored type or the requested type is Ladder.
        if (tournamentType == TournamentType.Ladder || t.TournamentType == TournamentType.Ladder) return (null, TournamentServiceError.LadderOnly, 0, 0);
        var active = t.Participants.Where(p => p.IsActive).ToList();
        // The minimum is never below 2: MinParticipants null or 1 gives 2, and 6 gives 6.
        int min = Math.Max((int)(t.MinParticipants ?? 2), 2);
        if (active.Count < min) return (null, TournamentServiceError.NotEnoughParticipants, active.Count, min);
        if (active.Any(p => !p.Confirmed)) return (null, TournamentServiceError.ParticipantsNotConfirmed, active.Count, min);
        // Guests skip the rating rules. Every other active participant is checked on the hand he
        // plays, with HandModel.DefaultRating when the player has no hand of that type.
        foreach (var p in active.Where(p => p.Player is { IsTournamentGuest: false }))
        {
            var hand = p.Player!.Hands.FirstOrDefault(h => h.HandType == p.HandType);
            int rating = hand?.Rating ?? HandModel.DefaultRating;
            // The && binds tighter than ||: with OnlyRated the hand must exist and be rated. For
            // example, with MinRating 1000, a hand at 950 fails.
            if (rating < t.MinRating || rating > t.MaxRating || t.OnlyRated && hand is not { IsRated: true })
                return (null, TournamentServiceError.RatingRequirementsNotMet, active.Count, min);
        }

        // Settings are written only after every check has passed, so a rejected start leaves the
        // loaded tournament unchanged.
        t.TournamentType = tournamentType;
        t.TablesCount = tablesCount;
        t.AutoCallEnabled = autoCallEnabled ?? t.AutoCallEnabled;
        // The given schema, else the planned one; stages that do not fit the type give way to its default.
        t.Schema = SchemaCalculator.Normalize(tournamentType, schema is { Stages.Count: > 0 } || t.Plan is null ? schema : t.Plan, t.SetsInMatch);
        (t.Status, t.StartedAt) = (TournamentStatus.InProgress, Now);
        // The scheduler starts from the type, schema and status set above, so those assignments
        // must come first.
        t.Matches.AddRange(TournamentScheduler.Start(t, Now));
        // The created matches are stored before RescheduleAsync links and advances them.
        await db.SaveChangesAsync(cancellationToken);
        await RescheduleAsync(t, cancellationToken);
        await SaveAsync(t, TournamentChange.Status, cancellationToken);
        return (t, null, active.Count, min);
    }

    /// <summary>Cancels the tournament; without registerCompleted the rated games of its played matches are annulled.</summary>
    public async Task<TournamentServiceError?> CancelTournamentAsync(int tournamentId, int playerId, bool registerCompleted, CancellationToken cancellationToken)
    {
        // A missing tournament reports AlreadyFinished, as does one that is already over.
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null || IsOver(t)) return TournamentServiceError.AlreadyFinished;
        // A running ladder cannot be cancelled here; a ladder that has not started yet can.
        if (t.TournamentType == TournamentType.Ladder && t.Status == TournamentStatus.InProgress) return TournamentServiceError.InvalidStatus;
        // Without registerCompleted, every match holding a game is annulled and its rating changes
        // are reversed; with it, the games and ratings stay.
        if (!registerCompleted)
            foreach (var m in t.Matches.Where(m => m.Game is not null)) await AnnulAsync(m, playerId, cancellationToken);
        // Unfinished matches give up their tables; completed matches keep their table number.
        foreach (var m in t.Matches.Where(m => m.Status != TournamentMatchStatus.Completed)) m.TableNumber = null;
        t.Status = TournamentStatus.Cancelled;
        await SaveAsync(t, TournamentChange.Status, cancellationToken);
        return null;
    }

    /// <summary>
    /// Only a Called match can start, for example one called to a free table by RescheduleAsync;
    /// Playing and StartedAt are then set together.
    /// </summary>
    public async Task<(TournamentMatchModel?, TournamentServiceError?)> StartMatchAsync(int tournamentId, int matchId, int userId, bool isAdmin,
        CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.NotFound);
        if (!isAdmin && !t.IsManagedBy(userId)) return (null, TournamentServiceError.ForbiddenNotOrganizer);
        var match = t.Matches.FirstOrDefault(m => m.Id == matchId);
        if (match is null) return (null, TournamentServiceError.MatchNotFound);
        if (match.Status != TournamentMatchStatus.Called) return (null, TournamentServiceError.MatchNotCalled);
        (match.Status, match.StartedAt) = (TournamentMatchStatus.Playing, Now);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (match, null);
    }

    /// <summary>Annuls the rated game of a match (its ratings are taken back); the match result stays in the tournament.</summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> CancelMatchAsync(int tournamentId, int matchId, int playerId,
        bool canManage, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound);
        var match = t.Matches.FirstOrDefault(m => m.Id == matchId);
        if (match is null) return (null, TournamentServiceError.MatchNotFound);
        // The match is looked up before the permission check, so a missing match reports
        // MatchNotFound even to a caller who may not manage.
        if (!canManage && !isAdmin) return (null, TournamentServiceError.NotOrganizer);
        // A match without a game has nothing to take back: one not yet played, a walkover, or one
        // already annulled.
        if (match.Game is null) return (null, TournamentServiceError.NothingToCancel);
        // Non-admins may undo a game of a finished tournament only within CorrectionWindow of the
        // results being published, or of the last update when no publication time is set.
        if (!isAdmin && t.Status == TournamentStatus.Finished && (t.ResultsPublishedAt ?? t.UpdatedAt) + CorrectionWindow < Now)
            return (null, TournamentServiceError.CorrectionWindowExpired);
        // The match keeps its scores and status; AnnulAsync only clears its game link.
        await AnnulAsync(match, playerId, cancellationToken);
        await SaveAsync(t, TournamentChange.GameInfo, cancellationToken);
        return (match, null);
    }

    /// <summary>The opponent of the submitter (or a manager) confirms a reported score: the match ends and its game is rated.</summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> ConfirmScoreAsync(int matchId, int tournamentId, int playerId,
        bool canManage, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        // A missing tournament and a missing match both give MatchNotFound.
        var match = t?.Matches.FirstOrDefault(m => m.Id == matchId);
        if (t is null || match is null) return (null, TournamentServiceError.MatchNotFound);
        // Only a reported score awaits confirmation; a finished match (or one without a report) has nothing to confirm.
        if (match.Status != TournamentMatchStatus.ResultPendingConfirmation) return (null, TournamentServiceError.AlreadyConfirmed);
        bool plays = match.Participant1?.PlayerId == playerId || match.Participant2?.PlayerId == playerId;
        if (!plays && !canManage) return (null, TournamentServiceError.NotOrganizer);
        // A manager may confirm his own report, but a player who submitted the score may not, so
        // the confirmation comes from the other side.
        if (match.SubmittedById == playerId && !canManage) return (null, TournamentServiceError.NotOpponent);
        (match.Status, match.ConfirmDate, match.EndedAt) = (TournamentMatchStatus.Completed, Now, Now);
        // The game is rated after Completed is set and before RescheduleAsync, so winners move on
        // with their result already rated.
        RegisterGame(t, match);
        await RescheduleAsync(t, cancellationToken);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (match, null);
    }

    /// <summary>Links new playoff matches, moves winners on and draws what became due, then calls the ready matches to free tables.</summary>
    private async Task RescheduleAsync(TournamentModel t, CancellationToken ct)
    {
        // Each pass links and saves, then advances. New matches are saved and the loop runs again
        // so they are linked too. It ends on the first pass in which Advance creates nothing.
        while (true)
        {
            if (TournamentScheduler.Link(t)) await db.SaveChangesAsync(ct);
            var created = TournamentScheduler.Advance(t, Now);
            if (created.Count == 0) break;
            t.Matches.AddRange(created);
            await db.SaveChangesAsync(ct);
        }
        // Calling tables needs auto-call on, a set table count and a running tournament; otherwise
        // the method stops after advancing.
        if (!t.AutoCallEnabled || t.TablesCount is not byte tables || t.Status != TournamentStatus.InProgress) return;
        // Only tables without a current match but with a queued one are filled; TableQueuePlanner
        // decides which match waits for which table.
        foreach (var slot in TableQueuePlanner.Build(t.Matches, tables, Now).Tables.Where(s => s.CurrentMatch is null && s.NextInQueue is not null))
        {
            var m = slot.NextInQueue!;
            (m.TableNumber, m.Status, m.CalledAt) = ((byte)slot.TableNumber, TournamentMatchStatus.Called, Now);
            // Every call to a table counts as one more attempt.
            m.CallAttempts++;
        }
    }

    /// <summary>The rated game of a played match, between the participants' hands (made when missing).</summary>
    private void RegisterGame(TournamentModel t, TournamentMatchModel m)
    {
        // Walkovers and matches missing a player produce no game.
        if (m.IsWalkover || m.Participant1?.Player is not { } player1 || m.Participant2?.Player is not { } player2) return;
        // Finds the player's hand of the given type, or adds one. Player is set so a found or new
        // hand links back to its player before the game uses it.
        HandModel Hand(PlayerModel player, HandType type)
        {
            var hand = player.Hands.FirstOrDefault(h => h.HandType == type);
            if (hand is null) player.Hands.Add(hand = new HandModel { HandType = type, Player = player });
            hand.Player ??= player;
            return hand;
        }
        // Both confirmations are set because the tournament match is already confirmed. Missing
        // scores count as 0, and a missing submit date counts as now.
        var game = new GameModel
        {
            PlayerHand1 = Hand(player1, m.Participant1.HandType), PlayerHand2 = Hand(player2, m.Participant2.HandType),
            Score1 = m.Score1 ?? 0, Score2 = m.Score2 ?? 0, SubmitDate = m.SubmitDate ?? Now, ConfirmDate = Now,
            IsConfirmed1 = true, IsConfirmed2 = true, TournamentId = t.Id,
        };
        // Ratings are applied when the game is made; AnnulAsync is the path that takes them back.
        ratings.ApplyRatings(game);
        m.Game = game;
    }

    /// <summary>
    /// Takes back a match's rated game: the game is marked discarded by playerId and stops
    /// counting, and the match loses its link to it.
    /// </summary>
    private async Task AnnulAsync(TournamentMatchModel m, int playerId, CancellationToken ct)
    {
        var game = m.Game!;
        var hands = db.Set<HandModel>();
        // FindAsync looks at entities already tracked by the context before it queries the
        // database.
        var hand1 = await hands.FindAsync([game.PlayerHand1Id], ct);
        var hand2 = await hands.FindAsync([game.PlayerHand2Id], ct);
        // A game already discarded, or one whose hand no longer exists, changes no rating, so a
        // discarded game is never reversed twice.
        if (game.DiscardedById is null && hand1 is not null && hand2 is not null)
        {
            // Each delta is subtracted only when it was applied. A hand at 1500 after a +20 delta
            // returns to 1480; game counts never drop below 0.
            if (!game.RatingNotApplied1) hand1.Rating -= game.RatingDelta1;
            if (!game.RatingNotApplied2) hand2.Rating -= game.RatingDelta2;
            hand1.Games = Math.Max(0, hand1.Games - 1);
            hand2.Games = Math.Max(0, hand2.Games - 1);
        }
        (game.DiscardedById, game.IsValuable) = (playerId, false);
        (m.Game, m.GameId) = (null, null);
    }
}
