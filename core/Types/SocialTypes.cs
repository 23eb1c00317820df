namespace ALDENO.Types;

/// <summary>The chats a chat ban covers.</summary>
public enum BanScope
{
    Both = 0,
}

/// <summary>Why a player or a message was reported.</summary>
public enum ReportReason
{
    Other = 0,
}

/// <summary>The topics a player gets e-mails (or site notices) about.</summary>
public enum NotificationTopic
{
    RatingPeriodOpen = 0,
}
