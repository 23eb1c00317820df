namespace ALDENO.Tournaments;

// The RTTF part of the tournament service; the tournaments themselves (issue 10) add the rest of this partial interface.
public partial interface ITournamentService
{
    /// <summary>Refreshes the tournaments and standings of a player whose RTTF link changed.</summary>
    Task NotifyPlayerRttfChangedAsync(int playerId, CancellationToken cancellationToken);
}

public partial class TournamentService : ITournamentService
{
    // No tournament data exists before issue 10 brings tournaments in, so there is nothing to refresh yet.
    public Task NotifyPlayerRttfChangedAsync(int playerId, CancellationToken cancellationToken) => Task.CompletedTask;
}
