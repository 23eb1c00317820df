using ALDENO.DataProviders.Models;
using NetTopologySuite.Geometries;

namespace ALDENO.Services.Abstractions;

/// <summary>Private messages between players.</summary>
public interface IMessagesService
{
    /// <summary>One item per player the user exchanged messages with, newest conversation first.</summary>
    Task<IEnumerable<PrivateConversation>> GetConversationsAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>The messages between the user and fromId, oldest first; those sent to the user are marked read.</summary>
    Task<IEnumerable<PrivateMessagesModel>> GetMessagesAsync(int userId, int fromId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the message and pushes it to the recipient (and to their Telegram when they asked for copies). Throws
    /// PlayerNotFoundException for an unknown recipient and ArgumentException for empty or too long content.
    /// </summary>
    Task SendMessageAsync(int senderId, int recipientId, string content, Point? location, CancellationToken cancellationToken = default);
}

/// <summary>A conversation: the other player and the newest message exchanged.</summary>
public record PrivateConversation(PlayerModel OtherPlayer, PrivateMessagesModel LatestMessage);
