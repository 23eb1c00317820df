using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;

namespace ALDENO.DataProviders;

public partial class TournamentRepository : ITournamentRepository
{
    /// <summary>Whether the player takes part (confirmed, when asked) in a tournament that the organizer manages.</summary>
    public Task<bool> IsOrganizerOfPlayerAsync(int organizerId, int playerId, bool requireConfirmed, CancellationToken cancellationToken) =>
        db.Set<TournamentParticipantModel>().AnyAsync(p => p.PlayerId == playerId
            && (!requireConfirmed || p.Confirmed)
            && db.Set<TournamentModel>().Any(t => t.Id == p.TournamentId
                && (t.OrganizerId == organizerId || t.CoOrganizers.Any(c => c.PlayerId == organizerId))), cancellationToken);
}
