using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.RateLimiting;
using System.Security.Cryptography;
using System.Text;
using ALDENO.API.Idempotency;
using ALDENO.Cache;
using ALDENO.Configuration;
using ALDENO.PushNotifications;
using static ALDENO.PushNotifications.HttpTournamentLiveBroadcaster;

namespace ALDENO.API.Controllers
{
    /// <summary>
    /// Server-to-server endpoints for running as several instances at once. Not part of the public API: authorization is a
    /// shared secret in a header, and the path has a shared prefix so all such endpoints can be taken off the public edge of
    /// the deployment entirely.
    /// </summary>
    [Route("internal")]
    [ApiController]
    [AllowAnonymous]
    [DisableRateLimiting]
    [SkipIdempotency] // server-to-server: a peer retries its own fan-out on transport failure, there is no client to replay for
    public sealed class InternalController : AldenoControllerBase
    {
        /// <summary>The call the peer instance fans a live push through to this one.</summary>
        private readonly ITournamentLiveBroadcaster _broadcaster;

        /// <summary>Invalidating the cached tournament view so the re-read picks up the change.</summary>
        private readonly ITournamentReadCache _readCache;

        /// <summary>The shared secret and the public address of this instance.</summary>
        private readonly AldenoConfiguration _configuration;

        /// <summary>Logs rejected calls at warning level.</summary>
        private readonly ILogger<InternalController> _logger;
        public InternalController(ITournamentLiveBroadcaster _broadcaster, ITournamentReadCache _readCache, AldenoConfiguration _configuration, ILogger<InternalController> _logger)
        {
            this._broadcaster = _broadcaster;
            this._readCache = _readCache;
            this._configuration = _configuration;
            this._logger = _logger;
        }
        /// <summary>
        /// Called by a peer instance when it handled a mutation for a tournament: drops the cached view here so the re-read
        /// deals with the change, and pushes it to this instance's own connections. The loopback check and the shared key
        /// together make this callable only by a peer, never from the outside.
        /// </summary>
        [HttpPost("live-refresh", Name = "LiveRefresh")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> LiveRefresh([FromBody] LiveRefreshRequest request, CancellationToken cancellationToken)
        {
            var remote = HttpContext.Connection.RemoteIpAddress;
            // A null remote address, which some transports give, is refused the same as a
            // non-loopback one.
            if (remote == null || !System.Net.IPAddress.IsLoopback(remote))
            {
                _logger.LogWarning("Rejected internal live-refresh from non-loopback {RemoteIp}", remote);
                return StatusCode(StatusCodes.Status403Forbidden);
            }

            // A missing header reads as an empty string, and IsKeyValid refuses that.
            var providedKey = Request.Headers["X-Internal-Key"].ToString();
            if (!IsKeyValid(providedKey))
            {
                _logger.LogWarning("Rejected internal live-refresh with an invalid key for tournament {TournamentId}", request.TournamentId);
                return StatusCode(StatusCodes.Status403Forbidden);
            }

            // The match is case-sensitive. An unknown or missing change name falls back to
            // GameInfo, so the refresh still happens rather than being dropped.
            if (!Enum.TryParse<TournamentChange>(request.Change, ignoreCase: false, out var change))
            {
                change = TournamentChange.GameInfo;
            }

            // The cache is dropped before the broadcast, so connections that re-read after the
            // push do not get the stale view.
            _readCache.Invalidate(request.TournamentId);
            await _broadcaster.BroadcastAsync(request.TournamentId, change, request.Version, cancellationToken);

            return Ok();
        }

        /// <summary>
        /// Constant-time key comparison, so a peer probing the endpoint learns nothing from timing; no key configured means
        /// every call is refused, so an instance left without it fails closed instead of open.
        /// </summary>
        private bool IsKeyValid(string providedKey)
        {
            var expected = _configuration.InternalBroadcastKey;

            // This check also covers an empty provided key, so an empty header never matches an
            // empty secret.
            if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(providedKey))
            {
                return false;
            }

            var expectedBytes = Encoding.UTF8.GetBytes(expected);
            var providedBytes = Encoding.UTF8.GetBytes(providedKey);

            // FixedTimeEquals returns false right away when the lengths differ, so only the length
            // of the key can show up in timing.
            return CryptographicOperations.FixedTimeEquals(expectedBytes, providedBytes);
        }
    }
}
