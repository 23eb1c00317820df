using ALDENO.DataProviders.Models;
using ALDENO.Messages;
using NetTopologySuite.Geometries;

namespace ALDENO.Services.Abstractions;

/// <summary>The chat around the player: feed, writing, the reading radius, reading marks and the activity hint.</summary>
public interface IGeoChatService
{
    /// <summary>
    /// Up to take (1..100) messages visible to the user below the message id before, read around position (the
    /// player's stored position when null; a given one is stored).
    /// </summary>
    Task<GeoChatFeedPage> GetFeedAsync(int userId, Point? position, int? before, int take, CancellationToken cancellationToken = default);

    /// <summary>Checks the rules, stores the message at position and pushes it to the watchers around.</summary>
    Task<GeoChatSendResult> SendAsync(int userId, string content, Point? position, CancellationToken cancellationToken = default);

    Task<GeoChatMessageView> ResolveAsync(GeoChatMessageModel message, int viewerId, CancellationToken cancellationToken = default);

    Task<GeoChatStatus> GetStatusAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>0 (chat off), 5, 10, 50, 100, 500 or 1000 km, or <see cref="GeoChatRules.AllRadiusKm"/> for chat moderators.</summary>
    Task<(GeoChatStatus status, GeoChatError error)> SetRadiusAsync(int userId, int radiusKm, CancellationToken cancellationToken = default);

    /// <summary>Marks read up to upToId, or up to the newest message when null; a mark never moves back.</summary>
    Task<GeoChatStatus> MarkReadAsync(int userId, int? upToId, CancellationToken cancellationToken = default);

    /// <summary>The last 24 hours within the default radius of position; over all messages when position is null.</summary>
    Task<GeoChatActivity> GetActivityAsync(Point? position, CancellationToken cancellationToken = default);

    /// <summary>Whether a message of someone else that the user can see is past their last read mark.</summary>
    Task<bool> HasNewMessagesAsync(int userId, CancellationToken cancellationToken = default);
}

public enum GeoChatError
{
    None,
    Empty,
    TooLong,
    TooManyMentions,
    BadRadius,
    NoPosition,
    ChatClosed,
    LinkNeedsActivity,
    RateLimited,
    Duplicate,
    Restricted,
    AllRadius,
}

/// <summary>The limits the geo chat checks.</summary>
public static class GeoChatRules
{
    public const int MaxLength = 1000;
    public const int MaxMentions = 3;
    public static readonly int[] RadiiKm = [0, 5, 10, 50, 100, 500, 1000];
    /// <summary>The "all" radius: half the Earth's circumference, so every message is within it.</summary>
    public const int AllRadiusKm = 20038;
    public const int DefaultRadiusKm = 50;
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(15);
    public const int MaxPerHour = 20;
}

public record GeoChatFeedItem(GeoChatMessageModel Message, GeoChatMessageView View);

/// <summary>A page of the feed, oldest first; HasMore when older visible messages remain.</summary>
public record GeoChatFeedPage(IReadOnlyList<GeoChatFeedItem> Items, bool HasMore, GeoChatReaderState Reader, PlayerBan? ChatBan);

/// <summary>The stored message (with sender and mentions loaded), or the rule it broke.</summary>
public record GeoChatSendResult(GeoChatError Error, GeoChatMessageModel Message);

public record GeoChatStatus(int RadiusKm, int LastReadMessageId, bool HasUnreadMention, bool HasNewMessages, PlayerBan? ChatBan);

/// <summary>Messages and distinct authors of the last 24 hours in the circle, the newest message's time, the radius used.</summary>
public record GeoChatActivity(int Messages, int Authors, DateTime? LastMessageAt, int? RadiusKm);
