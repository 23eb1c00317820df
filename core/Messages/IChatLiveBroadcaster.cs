using ALDENO.DataProviders.Models;

namespace ALDENO.Messages;

/// <summary>Pushes chat events to the connected clients of the players concerned, the moment they happen.</summary>
public interface IChatLiveBroadcaster
{
    /// <summary>A new private message, to its recipient.</summary>
    Task PrivateMessageAsync(PrivateMessagesModel message, CancellationToken cancellationToken = default);

    /// <summary>To the author: readerId has read the author's messages up to upToId.</summary>
    Task PrivateReadAsync(int readerId, int authorId, int? upToId, CancellationToken cancellationToken = default);

    /// <summary>A new geo chat message, to every map watcher who can see it.</summary>
    Task GeoChatMessageAsync(GeoChatMessageModel message, CancellationToken cancellationToken = default);

    /// <summary>To the author: these messages of theirs were seen by a reader.</summary>
    Task GeoChatSeenAsync(int authorId, IReadOnlyCollection<int> messageIds, CancellationToken cancellationToken = default);

    /// <summary>These messages are hidden now, for every watcher but moderators and keepForAuthorId.</summary>
    Task GeoChatMessagesHiddenAsync(IReadOnlyCollection<int> messageIds, int? keepForAuthorId, CancellationToken cancellationToken = default);

    /// <summary>The player's geo chat ban changed; null when it was lifted.</summary>
    Task GeoChatBanAsync(int playerId, PlayerBan ban, CancellationToken cancellationToken = default);
}
