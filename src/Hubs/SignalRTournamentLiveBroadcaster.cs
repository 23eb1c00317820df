using Microsoft.AspNetCore.SignalR;
using ALDENO.PushNotifications;

namespace ALDENO.API.Hubs;

/// <summary>
/// Real <see cref="ITournamentLiveBroadcaster"/> — fans a tournament change out to the
/// connections subscribed to <c>tournament-{id}</c> (see <see cref="TournamentHub"/>).
/// </summary>
public sealed class SignalRTournamentLiveBroadcaster : ITournamentLiveBroadcaster
{
    private readonly IHubContext<TournamentHub> _hub;

    public SignalRTournamentLiveBroadcaster(IHubContext<TournamentHub> _hub)
    {
        this._hub = _hub;
    }

    /// <summary>
    /// Clients receive the change as its enum name plus the version; the version lets a client
    /// order pushes or spot a gap. Cancelling the token stops only this send.
    /// </summary>
    public Task BroadcastAsync(int tournamentId, TournamentChange change, long version, CancellationToken cancellationToken = default)
        => _hub.Clients.Group(TournamentHub.GroupName(tournamentId)).SendAsync("TournamentChanged", change.ToString(), version, cancellationToken);
}
