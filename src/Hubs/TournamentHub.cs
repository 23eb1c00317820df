using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Types;

namespace ALDENO.API.Hubs;

/// <summary>
/// Pushes live tournament changes to connected clients over SignalR. A client joins
/// a per-tournament group with <see cref="JoinTournament"/>; the server then broadcasts every
/// change for a tournament to that group (see <see cref="SignalRTournamentLiveBroadcaster"/>).
/// Anonymous, so spectators need no login.
/// </summary>
[AllowAnonymous]
public class TournamentHub : Hub
{
    private readonly ITournamentRepository _tournaments;

    /// <summary>
    /// Per-connection record of the tournament groups a connection has joined, used to enforce
    /// <see cref="MaxGroupsPerConnection"/>.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<int>> _connectionGroups = new();

    /// <summary>
    /// Upper bound on the tournament groups a single connection may join.
    /// </summary>
    private const int MaxGroupsPerConnection = 5;

    public TournamentHub(ITournamentRepository _tournaments)
    {
        this._tournaments = _tournaments;
    }

    internal static string GroupName(int tournamentId) => $"tournament-{tournamentId}";

    /// <summary>
    /// Joins the live group for a ready or in-progress tournament. A connection caps at
    /// <see cref="MaxGroupsPerConnection"/> groups.
    /// </summary>
    public async Task JoinTournament(int tournamentId)
    {
        if (tournamentId <= 0)
            return;
        // The set is shared by every hub call on this connection, and hub calls can run
        // concurrently, so each read and write holds its lock.
        var groups = _connectionGroups.GetOrAdd(Context.ConnectionId, _ => new HashSet<int>());
        lock (groups)
        {
            // Duplicate joins and joins past the cap return silently, with no error sent to the
            // client.
            if (groups.Contains(tournamentId) || groups.Count >= MaxGroupsPerConnection)
                return;
        }

        // The lock is released before this await; two concurrent joins can both pass the cap
        // check, so the count may briefly go past the cap.
        var tournament = await _tournaments.GetTournamentAsync(tournamentId, false, false, false, null, Context.ConnectionAborted);
        // A missing tournament (null) and any status other than Ready or InProgress both fail this
        // pattern and are ignored.
        if (tournament is not { Status: TournamentStatus.Ready or TournamentStatus.InProgress })
            return;

        // The id is recorded only after the group add succeeds, so a failed add does not count
        // against the cap.
        await Groups.AddToGroupAsync(Context.ConnectionId, GroupName(tournamentId));
        lock (groups)
        {
            groups.Add(tournamentId);
        }
    }

    /// <summary>Leaves the live group when the client views another tournament.</summary>
    public async Task LeaveTournament(int tournamentId)
    {
        if (_connectionGroups.TryGetValue(Context.ConnectionId, out var groups))
        {
            lock (groups)
            {
                // Removing an id that was never joined does nothing.
                groups.Remove(tournamentId);
            }
        }

        await Groups.RemoveFromGroupAsync(Context.ConnectionId, GroupName(tournamentId));
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Drops the per-connection record so the static dictionary does not grow with every past
        // connection.
        _connectionGroups.TryRemove(Context.ConnectionId, out _);
        return base.OnDisconnectedAsync(exception);
    }
}
