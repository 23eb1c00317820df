using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using ALDENO.Configuration;

namespace ALDENO.PushNotifications;

/// <summary>What changed in a tournament; sent to clients by name.</summary>
public enum TournamentChange
{
    GameInfo,
    Settings,
    Participants,
    Matches,
    Status,
}

/// <summary>Pushes a tournament change to the clients that follow it live.</summary>
public interface ITournamentLiveBroadcaster
{
    Task BroadcastAsync(int tournamentId, TournamentChange change, long version, CancellationToken cancellationToken = default);
}

/// <summary>
/// Fans a change out to the peer instances (loopback addresses of <see cref="AldenoConfiguration.PeerInstances"/>) through
/// their /internal/live-refresh with the shared key; a peer that fails is logged and skipped.
/// </summary>
public class HttpTournamentLiveBroadcaster(HttpClient http, AldenoConfiguration configuration, ILogger<HttpTournamentLiveBroadcaster> logger)
    : ITournamentLiveBroadcaster
{
    public class LiveRefreshRequest
    {
        public int TournamentId { get; set; }
        public string Change { get; set; } = string.Empty;
        public long Version { get; set; }
    }

    public async Task BroadcastAsync(int tournamentId, TournamentChange change, long version, CancellationToken cancellationToken = default)
    {
        foreach (var peer in configuration.PeerInstances)
        {
            if (!Uri.TryCreate(peer, UriKind.Absolute, out var uri) || !uri.IsLoopback) continue;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(uri, "/internal/live-refresh"))
                {
                    Content = JsonContent.Create(new LiveRefreshRequest { TournamentId = tournamentId, Change = change.ToString(), Version = version }),
                };
                request.Headers.Add("X-Internal-Key", configuration.InternalBroadcastKey);
                using var response = await http.SendAsync(request, cancellationToken);
                if (!response.IsSuccessStatusCode) logger.LogWarning("Peer {Peer} refused live-refresh: {Status}", peer, response.StatusCode);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                logger.LogWarning(ex, "Live-refresh to peer {Peer} failed", peer);
            }
        }
    }
}
