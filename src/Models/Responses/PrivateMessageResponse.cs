/*
 * Copies a private message into a response and expands its sender into a PlayerResponse. The
 * second constructor can override whether the message counts as the last one.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Models.Responses;

public class PrivateMessageResponse
{
    public PrivateMessageResponse(PrivateMessagesModel message)
    {
        Id = message.Id;
        SenderId = message.SenderId;
        // PlayerResponse reads the sender's images and hands, so Sender must be non-null here.
        Sender = new PlayerResponse(message.Sender);
        Content = message.Content;
        SentAt = message.SentAt;
        IsRead = message.IsRead;
        IsLastMessage = message.IsLastMessage;
    }

    /// <summary>
    /// As above; a given isLastMessage replaces the model's flag, null keeps it.
    /// </summary>
    public PrivateMessageResponse(PrivateMessagesModel message, bool? isLastMessage) : this(message)
    {
        IsLastMessage = isLastMessage ?? message.IsLastMessage;
    }

    public int Id { get; set; }
    public int SenderId { get; set; }
    public PlayerResponse Sender { get; set; }
    public string Content { get; set; }
    public DateTime SentAt { get; set; }
    public bool IsRead { get; set; }
    /// <summary>
    /// The setter is internal, so code outside the assembly cannot change this flag after
    /// construction.
    /// </summary>
    public bool IsLastMessage { get; internal set; }
}
