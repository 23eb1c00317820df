using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;

namespace ALDENO.Tournaments;

// The RTTF part of the tournament service.
public partial interface ITournamentService
{
    /// <summary>Refreshes the tournaments and standings of a player whose RTTF link changed.</summary>
    Task NotifyPlayerRttfChangedAsync(int playerId, CancellationToken cancellationToken);
}

public partial class TournamentService : ITournamentService
{
    public async Task NotifyPlayerRttfChangedAsync(int playerId, CancellationToken cancellationToken)
    {
        var tournamentIds = await db.Set<TournamentParticipantModel>().Where(p => p.PlayerId == playerId)
            .Select(p => p.TournamentId).Distinct().ToListAsync(cancellationToken);
        foreach (var tournament in await db.Set<TournamentModel>().Where(t => tournamentIds.Contains(t.Id)).ToListAsync(cancellationToken))
        {
            await SaveAsync(tournament, TournamentChange.Participants, cancellationToken);
        }
    }
}
