namespace ALDENO.DataProviders.Abstractions;

// The RTTF part of the tournament repository.
public partial interface ITournamentRepository
{
    /// <summary>Whether the organizer (or a co-organizer) runs a tournament the player takes part in; with
    /// <paramref name="requireConfirmed"/>, only a confirmed participation counts.</summary>
    Task<bool> IsOrganizerOfPlayerAsync(int organizerId, int playerId, bool requireConfirmed, CancellationToken cancellationToken);
}
