namespace ALDENO.DataProviders.Abstractions;

// The RTTF part of the tournament repository; the tournaments themselves (issue 10) add the rest of this partial interface.
public partial interface ITournamentRepository
{
    /// <summary>Whether the organizer (or a co-organizer) runs a tournament the player takes part in; with
    /// <paramref name="requireConfirmed"/>, only a confirmed participation counts.</summary>
    Task<bool> IsOrganizerOfPlayerAsync(int organizerId, int playerId, bool requireConfirmed, CancellationToken cancellationToken);
}
