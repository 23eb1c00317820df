/*
 * Builds and caches each player's geo chat reader state (radius in force, last read message,
 * position, moderator role, ban and blocks), then uses it to decide how one message looks to that
 * reader. GetReaderStateAsync returns a kept entry until it expires; otherwise it loads the state
 * from the database in a fresh scope and stores it. PrimeAsync only warms that cache, ResolveAsync
 * reads it, and Forget evicts an entry so the next call reloads it.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Configuration;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Messages;

/// <summary>
/// Keeps each reader's state for a minute (or until Forget); every load runs in a scope of its own, so parallel calls
/// share no context.
/// </summary>
public class GeoChatReaderResolver(IServiceScopeFactory scopes, AldenoConfiguration configuration, TimeProvider time) : IGeoChatReaderResolver
{
    private static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Expired entries stay here until the next load overwrites them or Forget removes them.
    /// </summary>
    private readonly ConcurrentDictionary<int, (GeoChatReaderState State, DateTime Until)> _states = new();

    public Task PrimeAsync(int playerId, CancellationToken cancellationToken = default) => GetReaderStateAsync(playerId, cancellationToken);

    public async Task<GeoChatReaderState> GetReaderStateAsync(int playerId, CancellationToken cancellationToken = default)
    {
        var now = time.GetUtcNow().UtcDateTime;
        // The comparison is strict, so an entry whose expiry equals now reloads. Parallel misses
        // for one player may both load, and the later store wins.
        if (_states.TryGetValue(playerId, out var kept) && kept.Until > now)
        {
            return kept.State;
        }

        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AldenoDbContext>();
        var location = await db.Players.Where(p => p.Id == playerId).Select(p => p.Location).FirstOrDefaultAsync(cancellationToken);
        var reader = await db.Set<GeoChatReaderModel>().AsNoTracking().FirstOrDefaultAsync(r => r.PlayerId == playerId, cancellationToken);
        var isModerator = await db.PlayerRoles.AnyAsync(r => r.PlayerId == playerId && (r.Role == Role.Admin || r.Role == Role.SupportAdmin), cancellationToken);
        // Without a stored row the radius is DefaultRadiusKm. For example, a non-moderator who
        // stored 20038 gets min(20038, 1000) = 1000.
        var radius = reader?.RadiusKm ?? GeoChatRules.DefaultRadiusKm;
        // "All" holds only while the player moderates; otherwise the radius is capped at the largest plain value.
        var effective = radius == GeoChatRules.AllRadiusKm && isModerator ? radius : Math.Min(radius, GeoChatRules.RadiiKm[^1]);
        var bans = await db.Set<PlayerBanModel>().AsNoTracking().InForce(now).Where(b => b.PlayerId == playerId).ToListAsync(cancellationToken);
        var ban = PlayerBan.Widest(bans, BanScope.GeoChat);
        // Each block row gives the other party, whichever side the reader is on.
        var blocked = await db.Set<PlayerBlockModel>().Where(b => b.BlockerId == playerId || b.BlockedId == playerId)
            .Select(b => b.BlockerId == playerId ? b.BlockedId : b.BlockerId).ToListAsync(cancellationToken);
        var state = new GeoChatReaderState(playerId, effective, reader?.LastReadMessageId ?? 0, location, isModerator,
            ban is null ? null : PlayerBan.From(ban), blocked.ToHashSet());
        _states[playerId] = (state, now + KeepFor);
        return state;
    }

    public async Task<GeoChatMessageView> ResolveAsync(GeoChatMessageModel message, int playerId, CancellationToken cancellationToken = default)
    {
        var reader = await GetReaderStateAsync(playerId, cancellationToken);
        var own = message.SenderId == playerId;
        double? distanceKm = reader.Location is null ? null : Geocoding.DistanceMeters(reader.Location, message.Position) / 1000;
        var autoHidden = message.OpenReporters >= configuration.ReportsAutoHideReporters;
        // A radius of 0 turns the circle off. A null distance (reader without a position) never
        // satisfies the comparison, so only the "all" radius lets such a reader see other players'
        // messages.
        var inCircle = reader.EffectiveRadiusKm >= GeoChatRules.AllRadiusKm
            || (reader.EffectiveRadiusKm > 0 && distanceKm <= reader.EffectiveRadiusKm);
        // Removed messages show to nobody; hidden ones by reports still show to their author and to moderators; those of
        // a player blocked either way show to neither of the two.
        var visible = message.DeletedAt == null && (own || (inCircle && (!autoHidden || reader.IsModerator) && !reader.Blocked.Contains(message.SenderId)));
        // Own messages are never mentions. Only they carry the seen flag and the moderation mark.
        return new GeoChatMessageView(visible, distanceKm, !own && MentionParser.Parse(message.Content).Contains(playerId),
            own ? message.IsSeen : null,
            own ? new GeoChatModerationMark(message.OpenReports, autoHidden, reader.Ban) : null);
    }

    public void Forget(int playerId) => _states.TryRemove(playerId, out _);
}
