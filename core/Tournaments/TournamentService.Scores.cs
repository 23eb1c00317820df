/*
 * Records match results of a running tournament and closes it. Each result path loads the whole
 * tournament through LoadAsync and finds the match among its Matches. It changes the match in
 * memory, calls RescheduleAsync so the draw follows the new result, and calls SaveAsync last,
 * which persists everything together. A player's submitted score waits in
 * ResultPendingConfirmation until a manager ends the match or ConfirmOverdueScoresAsync completes
 * it after the timeout; CompleteAsync is the shared end for both. Score edits annul and
 * re-register the rated game, walkovers complete a match without one, and FinishTournamentAsync
 * turns the standings into placements and rating totals.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

// Results: submitted scores, corrections, walkovers and the finish.
public partial interface ITournamentService
{
    Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> SubmitScoreAsync(int matchId, int tournamentId, int playerId, decimal score1,
        decimal score2, bool isOrganizer, CancellationToken cancellationToken);

    /// <summary>
    /// Impact only has meaning when Error is null; every error return carries Applied.
    /// </summary>
    Task<(TournamentMatchModel? Match, ScoreEditImpact Impact, TournamentServiceError? Error)> EditMatchScoreAsync(int tournamentId, int matchId,
        int playerId, bool isOrganizer, bool isAdmin, decimal score1, decimal score2, CancellationToken cancellationToken);

    Task<(TournamentMatchModel?, TournamentServiceError?)> RecordWalkoverAsync(int tournamentId, int matchId, int winnerId, int requesterId,
        CancellationToken cancellationToken);

    /// <summary>
    /// BlockingMatchIds is filled only when open matches refuse the finish.
    /// </summary>
    Task<(TournamentModel? Tournament, TournamentServiceError? Error, IReadOnlyCollection<int>? BlockingMatchIds)> FinishTournamentAsync(int tournamentId,
        int playerId, bool isAdmin, CancellationToken cancellationToken);

    /// <summary>Confirms the submitted scores whose opponent let <see cref="TournamentService.ScoreConfirmationTimeout"/> pass; returns how many.</summary>
    Task<int> ConfirmOverdueScoresAsync(CancellationToken cancellationToken);
}

public partial class TournamentService
{
    /// <summary>A match score in sets: whole, not tied, and the winner has exactly the sets the match is played to.</summary>
    private static TournamentServiceError? ScoreError(TournamentMatchModel m, decimal score1, decimal score2)
    {
        // Checked first, so 0-0 reports a tie rather than a range error.
        if (score1 == score2) return TournamentServiceError.MatchCannotTie;
        // With SetsToWin 3, 3-1 passes, while 2-1 (the higher score is 2) and 3.5-1 (not whole)
        // fail; a match without SetsToWin only needs whole, non-negative, unequal sets.
        if (score1 < 0 || score2 < 0 || score1 % 1 != 0 || score2 % 1 != 0 || m.SetsToWin is byte sets && Math.Max(score1, score2) != sets)
            return TournamentServiceError.ScoreOutOfRange;
        return null;
    }

    /// <summary>Ends the match with its rated game, moves the tournament on and saves.</summary>
    private async Task CompleteAsync(TournamentModel t, TournamentMatchModel m, bool bySystem, CancellationToken ct)
    {
        (m.Status, m.ConfirmDate, m.EndedAt, m.ConfirmedBySystem) = (TournamentMatchStatus.Completed, Now, Now, bySystem);
        // The status is set above before RescheduleAsync runs, so the draw sees this match
        // completed; SaveAsync comes last and stores all of these changes together.
        RegisterGame(t, m);
        await RescheduleAsync(t, ct);
        await SaveAsync(t, TournamentChange.Matches, ct);
    }

    /// <summary>
    /// A player of the match reports the score of his called pair and the opponent confirms it (or the system after the
    /// timeout); a manager's score ends the match at once, even before the pair was called.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, TournamentServiceError? Error)> SubmitScoreAsync(int matchId, int tournamentId, int playerId,
        decimal score1, decimal score2, bool isOrganizer, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        var m = t?.Matches.FirstOrDefault(x => x.Id == matchId);
        if (t is null || m is null) return (null, TournamentServiceError.MatchNotFound);
        if (t.Status != TournamentStatus.InProgress) return (null, TournamentServiceError.TournamentNotActive);
        // Only the two seats decide who plays; an empty seat never matches.
        bool plays = m.Participant1?.PlayerId == playerId || m.Participant2?.PlayerId == playerId;
        // Managers may score matches they do not play in.
        if (!plays && !isOrganizer) return (null, TournamentServiceError.NotParticipant);
        if (m.Status == TournamentMatchStatus.Completed) return (null, TournamentServiceError.MatchAlreadyCompleted);
        // Both seats must be filled. Players also need the pair called, unless the tournament lets
        // them score a Scheduled match. A match already in ResultPendingConfirmation passes, so a
        // new submission overwrites the pending score and submitter.
        if (m.Participant1 is null || m.Participant2 is null
            || !isOrganizer && m.Status == TournamentMatchStatus.Scheduled && !t.AllowSelfScheduledScores) return (null, TournamentServiceError.MatchNotStarted);
        if (ScoreError(m, score1, score2) is { } error) return (null, error);
        (m.Score1, m.Score2, m.SubmittedById, m.SubmitDate) = (score1, score2, playerId, Now);
        // A manager's score is final at once and is not marked as confirmed by the system; a
        // player's score waits in the pending state.
        if (isOrganizer) await CompleteAsync(t, m, false, cancellationToken);
        else
        {
            m.Status = TournamentMatchStatus.ResultPendingConfirmation;
            await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        }
        return (m, null);
    }

    public async Task<int> ConfirmOverdueScoresAsync(CancellationToken cancellationToken)
    {
        // A submission is overdue when its SubmitDate is strictly earlier than this cut-off; the
        // same instant is used for the query and for each loaded tournament.
        var due = Now - ScoreConfirmationTimeout;
        // Only tournament ids are queried, so each tournament can be loaded whole and moved on
        // through CompleteAsync.
        var tournamentIds = await db.Set<TournamentMatchModel>()
            .Where(m => m.Status == TournamentMatchStatus.ResultPendingConfirmation && m.SubmitDate < due)
            .Select(m => m.TournamentId).Distinct().ToListAsync(cancellationToken);
        int confirmed = 0;
        foreach (var id in tournamentIds)
        {
            // Clearing the tracker detaches every entity of the previous tournament, so this one
            // is read fresh and its save carries no leftover tracked changes.
            db.ChangeTracker.Clear();
            var t = await LoadAsync(id, cancellationToken);
            // Pending scores in tournaments no longer in progress stay pending and are not
            // counted.
            if (t is not { Status: TournamentStatus.InProgress }) continue;
            // ToList snapshots the pending matches, so the loop does not enumerate Matches while
            // CompleteAsync reschedules and saves the tournament.
            foreach (var m in t.Matches.Where(m => m.Status == TournamentMatchStatus.ResultPendingConfirmation && m.SubmitDate < due).ToList())
            {
                // Each completion reschedules and saves on its own, so three overdue matches in
                // one tournament mean three saves and add three to the count.
                await CompleteAsync(t, m, true, cancellationToken);
                confirmed++;
            }
        }
        return confirmed;
    }

    /// <summary>
    /// A manager corrects a played match: its rated game is annulled and rated again with the new score. When later
    /// matches have been played (or the next round drawn) the score is saved but no longer changes the tournament; else a
    /// new playoff winner takes the loser's place in the next match.
    /// </summary>
    public async Task<(TournamentMatchModel? Match, ScoreEditImpact Impact, TournamentServiceError? Error)> EditMatchScoreAsync(int tournamentId,
        int matchId, int playerId, bool isOrganizer, bool isAdmin, decimal score1, decimal score2, CancellationToken cancellationToken)
    {
        // Returned with every error; callers read Impact only on success.
        const ScoreEditImpact ignoredImpact = ScoreEditImpact.Applied;
        var t = await LoadAsync(tournamentId, cancellationToken);
        var m = t?.Matches.FirstOrDefault(x => x.Id == matchId);
        // A missing tournament also gives a missing match, so the error names which of the two was
        // absent.
        if (m is null) return (null, ignoredImpact, t is null ? TournamentServiceError.TournamentNotFound : TournamentServiceError.MatchNotFound);
        if (!isOrganizer && !isAdmin) return (null, ignoredImpact, TournamentServiceError.OrganizerOnly);
        // Finished tournaments can still be corrected, within the window checked below.
        if (t!.Status is not (TournamentStatus.InProgress or TournamentStatus.Finished)) return (null, ignoredImpact, TournamentServiceError.TournamentNotActive);
        if (m.Status != TournamentMatchStatus.Completed) return (null, ignoredImpact, TournamentServiceError.MatchNotCompleted);
        if (m.IsWalkover) return (null, ignoredImpact, TournamentServiceError.WalkoverScoreNotEditable);
        if (ScoreError(m, score1, score2) is { } error) return (null, ignoredImpact, error);
        // Managers get CorrectionWindow from publication, or from the last update when no
        // publication time is set; admins have no limit. Results published at 10:00 with a
        // one-hour window can be edited until 11:00.
        if (!isAdmin && t.Status == TournamentStatus.Finished && (t.ResultsPublishedAt ?? t.UpdatedAt) + CorrectionWindow < Now)
            return (null, ignoredImpact, TournamentServiceError.CorrectionWindowExpired);
        // Results that involve a participant in Append link mode are refused.
        if (m.Participant1?.LinkMode == GuestLinkMode.Append || m.Participant2?.LinkMode == GuestLinkMode.Append)
            return (null, ignoredImpact, TournamentServiceError.GuestResultNotEditable);
        // Any undiscarded game with a higher Id that involves either hand, in any tournament,
        // refuses the edit, so a rating is only recomputed when it is the newest for both hands.
        if (m.Game is { } game)
        {
            var (hand1Id, hand2Id) = (game.PlayerHand1Id, game.PlayerHand2Id);
            if (await db.Set<GameModel>().AnyAsync(g => g.Id > game.Id && g.DiscardedById == null && (g.PlayerHand1Id == hand1Id
                    || g.PlayerHand2Id == hand1Id || g.PlayerHand1Id == hand2Id || g.PlayerHand2Id == hand2Id), cancellationToken))
                return (null, ignoredImpact, TournamentServiceError.RatingDependsOnLaterMatches);
        }

        var stage = SchemaCalculator.StageOf(m.Bracket);
        var next = t.Matches.Where(x => x.Id == m.NextMatchId || x.Id == m.LoserNextMatchId).ToList();
        // decided means the result has already been built on. For playoff and third-place matches,
        // a follow-on match is no longer Scheduled. In Swiss, a later round of the same group
        // exists. For any other bracket, a match of a later stage exists.
        bool decided = m.Bracket switch
        {
            BracketKind.Playoff or BracketKind.ThirdPlace => next.Any(x => x.Status != TournamentMatchStatus.Scheduled),
            BracketKind.Swiss => t.Matches.Any(x => x.Bracket == BracketKind.Swiss && TournamentScheduler.GroupOf(x) == TournamentScheduler.GroupOf(m)
                                                    && (x.Round ?? 0) > (m.Round ?? 0)),
            _ => t.Matches.Any(x => SchemaCalculator.StageOf(x.Bracket) > stage),
        };
        // Captured before the scores change, to compare with the new winner and to swap seats
        // below.
        var (winner, loser) = (TournamentStandingsCalculator.Winner(m), TournamentStandingsCalculator.Loser(m));
        (m.Score1, m.Score2) = (score1, score2);
        if (m.Game is not null)
        {
            // The old game is annulled and a new one is registered from the new score.
            await AnnulAsync(m, playerId, cancellationToken);
            RegisterGame(t, m);
        }
        // Seats move only when the winner changes and nothing after the match is decided. If A
        // beat B and the edit makes B win, B takes A's seat in the next match and A takes B's seat
        // in the loser's next match.
        if (!decided && TournamentStandingsCalculator.Winner(m) != winner)
            foreach (var x in next)
            {
                // The new winner goes where the old one went, and the other way round.
                int? Swap(int? id) => id == winner ? loser : id == loser ? winner : id;
                (x.Participant1Id, x.Participant2Id) = (Swap(x.Participant1Id), Swap(x.Participant2Id));
                (x.Participant1, x.Participant2) = (t.Participants.FirstOrDefault(p => p.Id == x.Participant1Id), t.Participants.FirstOrDefault(p => p.Id == x.Participant2Id));
            }
        await RescheduleAsync(t, cancellationToken);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        // A decided edit still saves the score and the new game, but reports PostWorm because the
        // draw was left as it was.
        return (m, decided ? ScoreEditImpact.PostWorm : ScoreEditImpact.Applied, null);
    }

    /// <summary>The match goes to the winner (a participant, or the player of one) without play; an over tournament counts as completed.</summary>
    public async Task<(TournamentMatchModel?, TournamentServiceError?)> RecordWalkoverAsync(int tournamentId, int matchId, int winnerId, int requesterId,
        CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        var m = t?.Matches.FirstOrDefault(x => x.Id == matchId);
        // winnerId may be a participant Id or that participant's player Id; a winner who is not in
        // the match counts as not found.
        var winner = new[] { m?.Participant1, m?.Participant2 }.FirstOrDefault(p => p is not null && (p.Id == winnerId || p.PlayerId == winnerId));
        if (t is null || m is null || winner is null) return (null, TournamentServiceError.MatchNotFound);
        // Once the tournament is over, walkovers are refused even for an open match.
        if (m.Status == TournamentMatchStatus.Completed || IsOver(t)) return (null, TournamentServiceError.MatchAlreadyCompleted);
        (m.Status, m.IsWalkover, m.WalkoverWinnerId, m.EndedAt, m.TableNumber) = (TournamentMatchStatus.Completed, true, winner.Id, Now, null);
        (m.SubmittedById, m.SubmitDate) = (requesterId, Now);
        // No scores and no rated game are set; TableNumber was cleared above, so the table is free
        // before the draw is recomputed.
        await RescheduleAsync(t, cancellationToken);
        await SaveAsync(t, TournamentChange.Matches, cancellationToken);
        return (m, null);
    }

    /// <summary>
    /// Publishes the results: places by the standings (the last stage first) and each participant's rating change. Open
    /// matches block the finish unless the podium is already decided; their tables are freed.
    /// </summary>
    public async Task<(TournamentModel? Tournament, TournamentServiceError? Error, IReadOnlyCollection<int>? BlockingMatchIds)> FinishTournamentAsync(
        int tournamentId, int playerId, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.TournamentNotFound, null);
        if (!isAdmin && !t.IsManagedBy(playerId)) return (null, TournamentServiceError.NotOrganizer, null);
        // A co-organizer with CanFinish false is refused even though IsManagedBy accepts them; the
        // organizer and admins skip this check.
        if (!isAdmin && t.OrganizerId != playerId && t.CoOrganizers.Any(c => c.PlayerId == playerId && !c.CanFinish))
            return (null, TournamentServiceError.NeedsOriginalOrganizer, null);
        // Ladders are never finished here.
        if (t.Status != TournamentStatus.InProgress || t.TournamentType == TournamentType.Ladder) return (null, TournamentServiceError.InvalidInput, null);
        var open = t.Matches.Where(m => m.Status != TournamentMatchStatus.Completed).ToList();
        // Open matches block the finish unless PodiumLock says the podium is decided; in that case
        // they stay open and only lose their tables below.
        if (open.Count > 0 && !PodiumLock.IsPodiumDecided(t)) return (null, TournamentServiceError.TournamentHasOpenMatches, open.Select(m => m.Id).ToList());
        foreach (var m in open) m.TableNumber = null;

        int placement = 0;
        var placed = new HashSet<int>();
        // Rows are read from the last stage down, then by place and group, and only a
        // participant's first row counts. With a playoff after groups, everyone who reached the
        // playoff is placed by it before the group rows place the rest; two group winners from
        // groups 1 and 2 get consecutive places in group order. Participants without a row keep
        // their old Placement.
        foreach (var row in new TournamentStandingsCalculator().Calculate(t).OrderByDescending(r => r.Stage).ThenBy(r => r.Place).ThenBy(r => r.GroupNumber))
            if (placed.Add(row.ParticipantId) && t.Participants.FirstOrDefault(p => p.Id == row.ParticipantId) is { } p) p.Placement = ++placement;
        foreach (var p in t.Participants)
        {
            // The participant's hand is the player's hand with the same HandType.
            var handId = p.Player?.Hands.FirstOrDefault(h => h.HandType == p.HandType)?.Id;
            // Sums this hand's deltas over the tournament's undiscarded games, counting 0 where
            // the rating was not applied. Games of +12 and -5 give 7, and no games gives null.
            var deltas = t.Matches.Select(m => m.Game).OfType<GameModel>().Where(g => g.DiscardedById == null && (g.PlayerHand1Id == handId || g.PlayerHand2Id == handId))
                .Select(g => g.PlayerHand1Id == handId ? (g.RatingNotApplied1 ? 0 : g.RatingDelta1) : (g.RatingNotApplied2 ? 0 : g.RatingDelta2)).ToList();
            p.RatingDelta = deltas.Count > 0 ? deltas.Sum() : null;
        }
        (t.Status, t.ResultsPublishedAt) = (TournamentStatus.Finished, Now);
        await SaveAsync(t, TournamentChange.Status, cancellationToken);
        return (t, null, null);
    }
}
