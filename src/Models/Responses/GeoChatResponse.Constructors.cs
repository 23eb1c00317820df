using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Messages;

namespace ALDENO.API.Models.Responses;

public partial class GeoChatMentionResponse
{
    /// <summary>The mention with its player's name; the player must be loaded.</summary>
    public GeoChatMentionResponse(GeoChatMentionModel mention)
    {
        PlayerId = mention.PlayerId;
        Name = mention.Player?.GetDisplayName();
    }
}

public partial class GeoChatMessageResponse
{
    /// <summary>The message as the viewer sees it; the sender (with hands and images) and the mentions must be loaded.</summary>
    public GeoChatMessageResponse(GeoChatMessageModel message, GeoChatMessageView view, int viewerId)
    {
        Id = message.Id;
        Sender = new PlayerResponse(message.Sender);
        Content = message.Content;
        SentAt = message.SentAt;
        Mentions = message.Mentions.Select(m => new GeoChatMentionResponse(m)).ToList();
        DistanceKm = view.DistanceKm;
        IsMention = view.IsMention;
        IsOwn = message.SenderId == viewerId;
        SeenByAny = IsOwn ? view.SeenByAny : null;
        Moderation = IsOwn && view.Moderation != null ? new GeoChatModerationResponse(view.Moderation) : null;
    }
}
