using ALDENO.DataProviders.Abstractions;

namespace ALDENO.DataProviders;

public partial class TournamentRepository : ITournamentRepository
{
    // Tournaments and their participants are stored once issue 10 brings them in; until then nobody organizes a
    // tournament of anyone.
    public Task<bool> IsOrganizerOfPlayerAsync(int organizerId, int playerId, bool requireConfirmed, CancellationToken cancellationToken) =>
        Task.FromResult(false);
}
