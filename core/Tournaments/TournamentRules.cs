using ALDENO.DataProviders.Models;
using ALDENO.Tournaments.Schedulers;
using ALDENO.Types;

namespace ALDENO.Tournaments;

public static class TournamentScheduleOrder
{
    /// <summary>Matches in the order they are played: stage by stage, round by round, then as they were drawn.</summary>
    public static IEnumerable<TournamentMatchModel> OrderForSchedule(IEnumerable<TournamentMatchModel> matches) =>
        matches.OrderBy(m => SchemaCalculator.StageOf(m.Bracket))
            .ThenBy(m => GroupRoundCoding.IsGroupRound(m.Round) ? GroupRoundCoding.RoundWithinGroupOf(m.Round!.Value) : m.Round ?? 0)
            .ThenBy(m => m.Bracket == BracketKind.ThirdPlace ? 0 : 1)
            .ThenBy(m => m.Id);
}

public static class TournamentFormatChange
{
    /// <summary>Before the start the whole format may change; while running only the stages not yet drawn; after, nothing.</summary>
    public static FormatEditScope ScopeOf(TournamentModel t) => t.TournamentType == TournamentType.Ladder ? FormatEditScope.None : t.Status switch
    {
        TournamentStatus.Draft or TournamentStatus.Ready => FormatEditScope.Full,
        TournamentStatus.InProgress when (t.Schema?.Stages.Count ?? 0) > t.Matches.Select(m => SchemaCalculator.StageOf(m.Bracket)).Distinct().Count()
            => FormatEditScope.StagesAhead,
        _ => FormatEditScope.None,
    };
}

public static class GuestLinkRules
{
    /// <summary>Days after the end during which a guest may still be linked.</summary>
    public const int WindowDays = 7;

    /// <summary>Open until a week after the tournament ended; closed for a cancelled one.</summary>
    public static GuestLinkWindow Window(TournamentModel t, DateTime now)
    {
        if (t.Status == TournamentStatus.Cancelled) return new(false, null);
        if (t.Status != TournamentStatus.Finished) return new(true, null);
        var until = (t.ResultsPublishedAt ?? t.UpdatedAt).AddDays(WindowDays);
        return new(now < until, until);
    }

    /// <summary>A profile made within the last two weeks.</summary>
    public static bool IsNewProfile(PlayerModel p) => p.CreatedAt > DateTime.UtcNow.AddDays(-14);

    /// <summary>The player's name resembles the guest's; the profile was made after the tournament started.</summary>
    public static (bool SimilarName, bool CreatedAfterTournament) Signals(TournamentModel t, string? guestName, PlayerModel player)
    {
        static string[] Words(string? s) => (s ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var guest = Words(guestName);
        bool similar = guest.Length > 0 && Words(player.CustomName).Concat(Words(player.Name)).Any(guest.Contains);
        var start = t.StartedAt ?? t.StartDate;
        return (similar, start is not null && player.CreatedAt > start);
    }
}

public static class ParticipationConfirmation
{
    /// <summary>The player's own active registration is not confirmed yet, and there is a deadline to confirm it by.</summary>
    public static bool IsAwaited(TournamentModel t, int requesterId) =>
        requesterId > 0 && t.RegistrationDeadline is not null && t.Status is TournamentStatus.Draft or TournamentStatus.Ready
        && t.Participants.Any(p => p.PlayerId == requesterId && p.IsActive && !p.Confirmed);
}

public static class TournamentWaitlistOrder
{
    /// <summary>In-queue entries first, then the deferred ones, each by the time they joined.</summary>
    public static IEnumerable<TournamentWaitlistEntryModel> InQueueOrder(IEnumerable<TournamentWaitlistEntryModel> waitlist) =>
        waitlist.OrderBy(w => w.Deferred).ThenBy(w => w.JoinedAt).ThenBy(w => w.Id);

    /// <summary>The 1-based place of the player in the queue; -1 when deferred; null when not on the list.</summary>
    public static int? PositionOf(IEnumerable<TournamentWaitlistEntryModel> waitlist, int playerId)
    {
        if (playerId <= 0) return null;
        var ordered = InQueueOrder(waitlist).ToList();
        int index = ordered.FindIndex(w => w.PlayerId == playerId);
        return index < 0 ? null : ordered[index].Deferred ? -1 : index + 1;
    }
}

public static class PodiumLock
{
    /// <summary>
    /// The first three places can no longer change: the final (and the third-place match) of a playoff are played, or in a
    /// last group no open match can move a player into or out of the top three. A swiss still pairs rounds, so never.
    /// </summary>
    public static bool IsPodiumDecided(TournamentModel t)
    {
        var last = LastStage(t);
        if (last is null || last == TournamentStage.Swiss) return false;
        if (last == TournamentStage.Playoff)
            return t.Matches.Where(m => m.PlaceAwarded is 1 or 3).All(m => m.Status == TournamentMatchStatus.Completed)
                   && t.Matches.Any(m => m.PlaceAwarded == 1);
        var ranges = Ranges(t, last.Value);
        if (ranges.Count < 2) return false;
        for (int k = 0; k < Math.Min(3, ranges.Count - 1); k++)
            if (ranges.Skip(k + 1).Any(r => r.Max >= ranges[k].Min)) return false;
        return true;
    }

    /// <summary>Open matches of the last stage whose result can still change some placement.</summary>
    public static IEnumerable<int> OpenMatchesAffectingPlacement(TournamentModel t)
    {
        var last = LastStage(t);
        if (last is null or TournamentStage.Playoff or TournamentStage.Swiss) return [];
        var ranges = Ranges(t, last.Value);
        bool Moves(int? participantId) => ranges.FirstOrDefault(r => r.Id == participantId) is { } p
            && ranges.Any(o => o.Id != p.Id && o.Min <= p.Max && p.Min <= o.Max);
        return t.Matches.Where(m => m.Status != TournamentMatchStatus.Completed && SchemaCalculator.StageOf(m.Bracket) == last
                                    && (Moves(m.Participant1Id) || Moves(m.Participant2Id)))
            .Select(m => m.Id).ToList();
    }

    private static TournamentStage? LastStage(TournamentModel t) =>
        t.Matches.Count == 0 ? null : t.Matches.Select(m => SchemaCalculator.StageOf(m.Bracket)).Max();

    /// <summary>Per player of a single-group stage: the ranking points now (as the least) and at most after the open matches.</summary>
    private static List<(int Id, int Min, int Max)> Ranges(TournamentModel t, TournamentStage stage)
    {
        var matches = t.Matches.Where(m => SchemaCalculator.StageOf(m.Bracket) == stage).ToList();
        if (matches.Any(m => GroupRoundCoding.IsGroupRound(m.Round) && GroupRoundCoding.GroupOf(m.Round!.Value) > 1)) return [];
        var rows = TournamentStandingsCalculator.Table(matches, t.Participants);
        return rows.Select(r =>
        {
            int open = matches.Count(m => m.Status != TournamentMatchStatus.Completed && (m.Participant1Id == r.ParticipantId || m.Participant2Id == r.ParticipantId));
            return (r.ParticipantId, r.RankingPoints, r.RankingPoints + 2 * open);
        }).OrderByDescending(r => r.RankingPoints).ToList();
    }
}

public static class LadderPairing
{
    /// <summary>The rating changes of the record's rated game from the recorder's side (the recorder is the game's player 1).</summary>
    public static (int, int)? RatedDeltas(TournamentLadderGameModel g) =>
        g.Game is { DiscardedById: null } game ? (game.RatingDelta1, game.RatingDelta2) : null;

    /// <summary>Records grouped by their pair of participants, the lower id first.</summary>
    public static IEnumerable<IGrouping<(int, int), TournamentLadderGameModel>> ByPair(IEnumerable<TournamentLadderGameModel> records) =>
        records.GroupBy(r => (Math.Min(r.RecordedByParticipantId, r.OpponentParticipantId), Math.Max(r.RecordedByParticipantId, r.OpponentParticipantId)));

    /// <summary>Sets of the counting records, from participant 1's side.</summary>
    public static (int Sets1, int Sets2) Score(int participant1Id, List<TournamentLadderGameModel> records)
    {
        var counting = records.Where(r => Counts(r.Status)).ToList();
        return (counting.Sum(r => r.RecordedByParticipantId == participant1Id ? r.SetsRecorder : r.SetsOpponent),
                counting.Sum(r => r.RecordedByParticipantId == participant1Id ? r.SetsOpponent : r.SetsRecorder));
    }

    /// <summary>A counting record whose rated game is not registered yet.</summary>
    public static bool AwaitsRegistration(TournamentLadderGameModel r) => Counts(r.Status) && r.GameId is null;

    /// <summary>Confirmed records count in the rating table.</summary>
    public static bool Counts(LadderGameStatus s) => s is LadderGameStatus.Confirmed or LadderGameStatus.AutoConfirmed;
}
