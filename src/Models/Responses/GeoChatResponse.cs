using System.Text.Json.Serialization;
using ALDENO.DataProviders.Models;
using ALDENO.Messages;
using ALDENO.Services.Abstractions;

namespace ALDENO.API.Models.Responses;

/// <summary>A mention of a player in a message.</summary>
public partial class GeoChatMentionResponse
{
    /// <summary>The mentioned player.</summary>
    public int PlayerId { get; set; }

    /// <summary>His name, if he is found (null otherwise).</summary>
    public string? Name { get; set; }

    /// <summary>Mention tokens of the content that were found among the given players — for display only,
    /// in the order of their appearance.</summary>
    public static List<GeoChatMentionResponse> OfTokens(string content, IReadOnlyDictionary<int, PlayerModel> players) => MentionParser
        .Parse(content)
        .Where(players.ContainsKey)
        .Select(id => new GeoChatMentionResponse(new GeoChatMentionModel { PlayerId = id, Player = players[id] }))
        .ToList();
}

/// <summary>A chat message as it shows in the feed: the author and the mentioned players.</summary>
public partial class GeoChatMessageResponse
{
    /// <summary>
    /// The message id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>Who wrote it.</summary>
    public PlayerResponse Sender { get; set; } = null!;

    /// <summary>The content.</summary>
    public string Content { get; set; } = null!;

    /// <summary>Message time.</summary>
    public DateTime SentAt { get; set; }

    /// <summary>Mentions. The client parses @[id:Name] tokens in the content and displays "@Name".</summary>
    public List<GeoChatMentionResponse> Mentions { get; set; } = [];

    /// <summary>Distance from the active player to the author at the time the message was written (km);
    /// null — there were no coordinates of one of the participants at that time.</summary>
    public double? DistanceKm { get; set; }

    /// <summary>Whether it is addressed to the active player (the feed highlights).</summary>
    public bool IsMention { get; set; }

    /// <summary>Whether the active player wrote it.</summary>
    public bool IsOwn { get; set; }

    /// <summary>Whether the message has been seen by at least one of its addressees; in own messages only (otherwise null).</summary>
    public bool? SeenByAny { get; set; }

    /// <summary>Moderation history: complaints (and whether closed) and moderator messages; only for the player in his own context.</summary>
    public GeoChatModerationResponse? Moderation { get; set; }
}

/// <summary>The chat's feed: one page of messages and the reader's state; ChatBan — the current chat restriction.</summary>
public class GeoChatFeedResponse
{
    /// <summary>Messages from the newest to the older ones <b>within the current page</b> (the client appends the next page to its end, for
    /// scrolling back).</summary>
    public List<GeoChatMessageResponse> Messages { get; set; } = [];

    /// <summary>Whether there are older messages beyond the end of this page (scrolling back in the client).</summary>
    public bool HasMore { get; set; }

    /// <summary>Related setting for the radius in km (effective, capped at the maximum).</summary>
    public int RadiusKm { get; set; }

    /// <summary>Last read message id (0 — the reader has never read), the message separator is drawn after entry from it.</summary>
    public int LastReadMessageId { get; set; }

    /// <summary>Whether the player has a location in the profile — the feed is available only to them.</summary>
    public bool HasLocation { get; set; }

    /// <summary>The current chat restriction (null — there is none); the UI shows a banner and blocks sending (POST returns 403).</summary>
    public ChatBanResponse? ChatBan { get; set; }

    /// <summary>Factory: the service page → the API response (the page's items in reverse order).</summary>
    public static GeoChatFeedResponse From(GeoChatFeedPage page, int viewerId) => new()
    {
        Messages = page.Items.Reverse().Select(i => new GeoChatMessageResponse(i.Message, i.View, viewerId)).ToList(),
        HasMore = page.HasMore, RadiusKm = page.Reader.EffectiveRadiusKm,
        LastReadMessageId = page.Reader.LastReadMessageId,
        HasLocation = page.Reader.HasLocation,
        ChatBan = ChatBanResponse.From(page.ChatBan),
    };
}

/// <summary>The chat's state — for opening it, delivered with <c>GET /me/settings</c>.</summary>
public class GeoChatSettingsResponse
{
    /// <summary>Related setting for the radius in km (effective, capped at the maximum).</summary>
    public int RadiusKm { get; set; }

    /// <summary>Last read message id (0 — from the very beginning).</summary>
    public int LastReadMessageId { get; set; }

    /// <summary>Whether there is a mention among the unread ones.</summary>
    public bool HasUnreadMention { get; set; }

    /// <summary>Whether there is at least one unread message in the feed.</summary>
    public bool HasNewMessages { get; set; }

    /// <summary>The current chat restriction (null — there is none).</summary>
    public ChatBanResponse? ChatBan { get; set; }

    /// <summary>Factory: from the service state.</summary>
    public static GeoChatSettingsResponse From(GeoChatStatus status) => new()
        { RadiusKm = status.RadiusKm, LastReadMessageId = status.LastReadMessageId,
          HasUnreadMention = status.HasUnreadMention, HasNewMessages = status.HasNewMessages,
          ChatBan = ChatBanResponse.From(status.ChatBan) };
}

/// <summary>The day's buzz of the discussion on the map screen, per radius. "Today" = the last 24 hours.</summary>
public class GeoChatActivityResponse
{
    /// <summary>Messages over the last 24 hours within <see cref="RadiusKm" /> of the observer (0 — nothing today).</summary>
    public int MessagesToday { get; set; }

    /// <summary>Distinct authors over the last 24 hours within the same circle.</summary>
    public int AuthorsToday { get; set; }

    /// <summary>When the newest message fell inside the circle — even yesterday's; null — nothing nearby yet.</summary>
    public DateTime? LastMessageAt { get; set; }

    /// <summary>The effective radius of the circle the figures were counted for.</summary>
    public int? RadiusKm { get; set; }

    /// <summary>Factory: from the service counts (already radius-clamped by the service); the services never see the API type.</summary>
    public static GeoChatActivityResponse From(GeoChatActivity activity) => new()
        { MessagesToday = activity.Messages, AuthorsToday = activity.Authors, LastMessageAt = activity.LastMessageAt,
          RadiusKm = activity.RadiusKm };
}
