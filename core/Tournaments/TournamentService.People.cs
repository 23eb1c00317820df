/*
 * Manages who is on a tournament's roster. Organizers add registered players or guest entries,
 * participants confirm or decline, managers change a participant's hand, and a participant can be
 * removed before or during play. Each operation loads the tournament with LoadAsync and returns
 * the first failing check as a TournamentServiceError. Otherwise it changes the loaded graph and
 * saves once through SaveAsync, tagged TournamentChange.Participants. Rows are mostly kept and
 * stamped through DeclinedAt, LeftAt and RemovedAt, and adding the player again clears those
 * stamps on the same row. A removal during play turns the participant's open matches into
 * walkovers and reruns RescheduleAsync before saving.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using ALDENO.Types;

namespace ALDENO.Tournaments;

public partial class TournamentService
{
    /// <summary>A player's hand as the tournament rates it: Unknown becomes the player's best rated hand, else Left.</summary>
    private static HandType HandOf(PlayerModel? player, HandType handType) => handType != HandType.Unknown ? handType
        : player?.Hands.OrderByDescending(h => h.IsRated).ThenByDescending(h => h.Rating).FirstOrDefault()?.HandType ?? HandType.Left;

    /// <summary>
    /// An organizer enters an existing player. The row is created unconfirmed and not
    /// self-registered, so StartTournamentAsync rejects the roster until ConfirmParticipationAsync
    /// has run for it.
    /// </summary>
    public async Task<(TournamentParticipantModel?, TournamentServiceError?)> AddParticipantAsync(int tournamentId, int playerId, HandType handType,
        int requesterId, bool isOrganizer, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.NotFound);
        // The checks run in this order, so a caller who is not the organizer gets
        // ForbiddenNotOrganizer even when the tournament is already over.
        if (!isOrganizer) return (null, TournamentServiceError.ForbiddenNotOrganizer);
        if (IsOver(t)) return (null, TournamentServiceError.TournamentAlreadyStarted);
        // Only an active row for the player blocks the entry; an inactive row for the same player
        // passes and is taken up again below.
        if (t.Participants.Any(p => p.PlayerId == playerId && p.IsActive)) return (null, TournamentServiceError.AlreadyRegistered);
        // FirstAsync throws when no player has this id, so an unknown playerId ends in an
        // exception rather than an error code. Hands are included because HandOf reads them.
        var player = await db.Set<PlayerModel>().Include(p => p.Hands).Include(p => p.Images).FirstAsync(p => p.Id == playerId, cancellationToken);
        // A player who left earlier comes back on the same row.
        var participant = t.Participants.FirstOrDefault(p => p.PlayerId == playerId);
        if (participant is null)
        {
            // Player is set along with PlayerId so the returned participant carries the loaded
            // player.
            participant = new TournamentParticipantModel { PlayerId = playerId, Player = player };
            t.Participants.Add(participant);
        }
        (participant.DeclinedAt, participant.LeftAt, participant.RemovedAt) = (null, null, null);
        (participant.HandType, participant.RegisteredAt, participant.IsSelfRegistered, participant.Confirmed) = (HandOf(player, handType), Now, false, false);
        // Seating the player ends any wait, so his waitlist entry goes away in the same save.
        t.Waitlist.RemoveAll(w => w.PlayerId == playerId);
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (participant, null);
    }

    /// <summary>
    /// Each call creates a new guest PlayerModel, so a guest is never matched to an earlier guest
    /// row. Name clashes are checked only against the names of active participants.
    /// </summary>
    public async Task<(TournamentParticipantModel?, TournamentServiceError?)> AddGuestParticipantAsync(int tournamentId, string name, HandType handType,
        int? seedRating, int requesterId, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.NotFound);
        if (!isAdmin && !t.IsManagedBy(requesterId)) return (null, TournamentServiceError.ForbiddenNotOrganizer);
        // Ladders accept only real players, so a guest entry is refused before any roster check.
        if (t.TournamentType == TournamentType.Ladder) return (null, TournamentServiceError.GuestNotAllowedInLadder);
        if (IsOver(t)) return (null, TournamentServiceError.TournamentAlreadyStarted);
        var active = t.Participants.Where(p => p.IsActive).ToList();
        // With MaxParticipants null the lifted comparison is false, so an unlimited tournament
        // never reports TournamentFull here.
        if (active.Count >= t.MaxParticipants) return (null, TournamentServiceError.TournamentFull);
        // The pattern accepts null (no seed) and anything from 100 through 3000; 99 or 3001 is
        // rejected.
        if (seedRating is < 100 or > 3000) return (null, TournamentServiceError.GradePointsOutOfRange);
        name = name.Trim();
        // The name shown for a participant is CustomName when set, else Name, compared ignoring
        // case; " anna " trims to "anna" and clashes with an active "Anna".
        if (active.Any(p => string.Equals(p.Player?.CustomName ?? p.Player?.Name, name, StringComparison.OrdinalIgnoreCase)))
            return (null, TournamentServiceError.DuplicateParticipantName);
        // A new guest has no hands to rank, so Unknown goes straight to Left, which is also what
        // HandOf would give.
        var hand = handType == HandType.Unknown ? HandType.Left : handType;
        var guest = new PlayerModel { Name = name, IsTournamentGuest = true, CreatedAt = Now };
        // The guest's only hand is of the entered type and carries the seed, or
        // HandModel.DefaultRating without one; RegisterGame later finds this hand by type instead
        // of adding another.
        guest.Hands.Add(new HandModel { HandType = hand, Rating = seedRating ?? HandModel.DefaultRating });
        // A guest cannot confirm, so the organizer's entry stands as confirmed.
        var participant = new TournamentParticipantModel
        {
            Player = guest, HandType = hand, SeedRating = seedRating, Confirmed = true, RegisteredAt = Now,
        };
        t.Participants.Add(participant);
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (participant, null);
    }

    /// <summary>
    /// Either the participant's own player or an organizer may confirm. A repeat call returns the
    /// participant together with ParticipantAlreadyConfirmed, so the caller still gets the row.
    /// </summary>
    public async Task<(TournamentParticipantModel?, TournamentServiceError?)> ConfirmParticipationAsync(int tournamentId, int participantId, int playerId,
        bool isOrganizer, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.NotFound);
        var participant = t.Participants.FirstOrDefault(p => p.Id == participantId && p.IsActive);
        if (participant is null) return (null, TournamentServiceError.ParticipantNotFound);
        if (participant.PlayerId != playerId && !isOrganizer) return (null, TournamentServiceError.ForbiddenNotOrganizer);
        if (!BeforeStart(t)) return (null, TournamentServiceError.TournamentAlreadyStarted);
        if (participant.Confirmed) return (participant, TournamentServiceError.ParticipantAlreadyConfirmed);
        participant.Confirmed = true;
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (participant, null);
    }

    /// <summary>
    /// The lookup does not filter on IsActive, so an inactive row can also have its hand changed.
    /// </summary>
    public async Task<(TournamentParticipantModel?, TournamentServiceError?)> SetParticipantHandAsync(int tournamentId, int participantId, HandType handType,
        int playerId, bool isAdmin, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.NotFound);
        var participant = t.Participants.FirstOrDefault(p => p.Id == participantId);
        if (participant is null) return (null, TournamentServiceError.ParticipantNotFound);
        if (!isAdmin && !t.IsManagedBy(playerId)) return (null, TournamentServiceError.ForbiddenNotOrganizer);
        if (!BeforeStart(t)) return (null, TournamentServiceError.TournamentAlreadyStarted);
        // Unknown is resolved on the participant's player by HandOf; a player that is not loaded
        // resolves to Left.
        participant.HandType = HandOf(participant.Player, handType);
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return (participant, null);
    }

    /// <summary>
    /// Only the participant's own player may decline. The row stays, stamped with DeclinedAt, which
    /// DropDeclinedAsync later looks for.
    /// </summary>
    public async Task<TournamentServiceError?> DeclineParticipationAsync(int tournamentId, int participantId, int requesterId, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return TournamentServiceError.NotFound;
        var participant = t.Participants.FirstOrDefault(p => p.Id == participantId && p.IsActive);
        if (participant is null) return TournamentServiceError.ParticipantNotFound;
        if (participant.PlayerId != requesterId) return TournamentServiceError.Forbidden;
        // This check comes before the start check, so a finished ladder reports Finished rather
        // than AlreadyStarted.
        if (t.TournamentType == TournamentType.Ladder && IsOver(t)) return TournamentServiceError.Finished;
        if (!BeforeStart(t)) return TournamentServiceError.AlreadyStarted;
        participant.DeclinedAt = Now;
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        return null;
    }

    /// <summary>
    /// Before the start the entry is deleted; once running the participant is marked removed and their open matches go to
    /// the opponents as walkovers. Managers remove anyone, a player only himself.
    /// </summary>
    public async Task<(RemoveParticipantOutcome? Outcome, TournamentServiceError? Error)> RemoveParticipantAsync(int tournamentId, int participantId,
        int requesterId, bool asOrganizer, CancellationToken cancellationToken)
    {
        var t = await LoadAsync(tournamentId, cancellationToken);
        if (t is null) return (null, TournamentServiceError.NotFound);
        var participant = t.Participants.FirstOrDefault(p => p.Id == participantId && p.IsActive);
        if (participant is null) return (null, TournamentServiceError.ParticipantNotFound);
        // With asOrganizer the caller may remove anyone; otherwise only his own row.
        if (!asOrganizer && participant.PlayerId != requesterId) return (null, TournamentServiceError.Forbidden);
        if (IsOver(t)) return (null, TournamentServiceError.Finished);
        var affected = new List<int>();
        // Before the start, the row leaves both the collection and the context, so the entity is
        // deleted on save. No stamp is left, and a later sign-up creates a new row.
        if (BeforeStart(t))
        {
            t.Participants.Remove(participant);
            db.Remove(participant);
        }
        else
        {
            participant.RemovedAt = Now;
            // Each unfinished match of this participant is closed as a walkover for the other
            // side; Completed matches keep their result.
            foreach (var m in t.Matches.Where(m => m.Status != Types.TournamentMatchStatus.Completed
                                                   && (m.Participant1Id == participantId || m.Participant2Id == participantId)))
            {
                var opponent = m.Participant1Id == participantId ? m.Participant2Id : m.Participant1Id;
                // A match whose other slot is still empty has nobody to award and stays open.
                if (opponent is null) continue;
                (m.Status, m.IsWalkover, m.WalkoverWinnerId, m.EndedAt, m.TableNumber) = (Types.TournamentMatchStatus.Completed, true, opponent, Now, null);
                // The ids of these walkovers are collected for the outcome.
                affected.Add(m.Id);
            }
            // Rescheduling follows the walkovers, so winners move on and freed tables are called
            // within this same operation.
            await RescheduleAsync(t, cancellationToken);
        }
        await SaveAsync(t, TournamentChange.Participants, cancellationToken);
        // Hard repeats the BeforeStart test that chose between deletion and marking.
        return (new RemoveParticipantOutcome(BeforeStart(t), affected, t.Participants), null);
    }
}

/// <summary>A removal: the entry deleted (hard, before the start) or marked removed, the matches it gave away, the participants after it.</summary>
public record RemoveParticipantOutcome(bool Hard, IReadOnlyList<int> AffectedMatchIds, IReadOnlyList<TournamentParticipantModel> Participants);
