using ALDENO.DataProviders.Models;
using NetTopologySuite.Geometries;

namespace ALDENO.Messages;

/// <summary>
/// How a geo chat message looks to one reader. Thread-safe: the live broadcaster calls it for every watcher at once.
/// </summary>
public interface IGeoChatReaderResolver
{
    /// <summary>Loads the reader's state ahead, so the first message to reach them does not pay for it.</summary>
    Task PrimeAsync(int playerId, CancellationToken cancellationToken = default);

    Task<GeoChatMessageView> ResolveAsync(GeoChatMessageModel message, int playerId, CancellationToken cancellationToken = default);

    Task<GeoChatReaderState> GetReaderStateAsync(int playerId, CancellationToken cancellationToken = default);

    /// <summary>Drops the kept state of the reader after a change of their radius, position or last read message.</summary>
    void Forget(int playerId);
}

/// <summary>
/// A reader's geo chat state: the radius in force, the last message read, the position read from, the geo chat ban in
/// force and the players blocked either way.
/// </summary>
public record GeoChatReaderState(int PlayerId, int EffectiveRadiusKm, int LastReadMessageId, Point? Location, bool IsModerator,
    PlayerBan? Ban, IReadOnlySet<int> Blocked)
{
    public bool HasLocation => Location != null;
}

/// <summary>
/// A message as one reader sees it: whether it shows, the distance to its author (null without both positions), whether
/// it mentions the reader; SeenByAny and Moderation are given on the reader's own messages only.
/// </summary>
public record GeoChatMessageView(bool Visible, double? DistanceKm, bool IsMention, bool? SeenByAny, GeoChatModerationMark? Moderation);
