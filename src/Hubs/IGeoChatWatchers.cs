using System.Collections.Generic;

namespace ALDENO.API.Hubs;

/// <summary>
/// Tracks which GeoChat connections want a player's detection updates.
/// </summary>
public interface IGeoChatWatchers
{
    /// <summary>
    /// The same player may be watched by several connections; removal is keyed by connection only.
    /// </summary>
    void Add(string connectionId, int playerId);
    void Remove(string connectionId);

    IReadOnlyCollection<int> PlayerIds { get; }
}
