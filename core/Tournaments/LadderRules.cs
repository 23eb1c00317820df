using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

/// <summary>The end of a ladder self-registration: the seat or the waitlist entry (with its 1-based place), the player seated with the caller,
/// and the waitlist seats a played pair needs (<see cref="TournamentService.LadderPairSeats" />).</summary>
public record LadderRegistration(LadderRegistrationStatus Status, TournamentParticipantModel? Participant, TournamentWaitlistEntryModel? WaitlistEntry,
    int Position, TournamentParticipantModel? PairedWith, int? PairSeats = null);

public static class LadderRules
{
    /// <summary>
    /// The seating order of the draw (participant ids): Straight in the order the players signed up; Serpentine by rating,
    /// dealt over two rows in a serpentine (1 4 5 8 … then 2 3 6 7 …).
    /// </summary>
    public static int[] Draw(TournamentModel t)
    {
        var players = t.Participants.Where(p => p.IsActive).OrderBy(p => p.RegisteredAt).ThenBy(p => p.Id).ToList();
        if (t.LadderSeating == LadderSeatingMode.Straight) return players.Select(p => p.Id).ToArray();
        var ranked = players.OrderByDescending(p => p.SeedRating ?? p.Player?.Hands.FirstOrDefault(h => h.HandType == p.HandType)?.Rating ?? HandModel.DefaultRating)
            .ToList();
        return TournamentScheduler.Split(ranked, (ranked.Count + 1) / 2).SelectMany(row => row).Select(p => p.Id).ToArray();
    }

    /// <summary>
    /// Whether a confirmed record of a finished ladder goes into the ratings under the registration mode chosen at the finish:
    /// Open — every one; SelfOnly — those the opponent confirmed himself; Locked — those confirmed by the finish; Off — none.
    /// </summary>
    public static bool Registers(LadderRegMode? mode, TournamentLadderGameModel record, bool atFinish) => mode switch
    {
        null or LadderRegMode.Open => true,
        LadderRegMode.SelfOnly => record.Status == LadderGameStatus.Confirmed,
        LadderRegMode.Locked => atFinish,
        _ => false,
    };

    /// <summary>A pending record whose opponent let the set days pass.</summary>
    public static bool AutoConfirmDue(TournamentModel t, TournamentLadderGameModel record, DateTime now) =>
        record.Status == LadderGameStatus.Recorded && t.LadderAutoConfirmDays is byte days && record.CreatedAt.AddDays(days) <= now;
}
