namespace ALDENO.Types;

/// <summary>The chats a chat ban covers; Both covers each of the others.</summary>
public enum BanScope
{
    Both = 0,
    GeoChat,
    PrivateMessages,
}

/// <summary>Why a player or a message was reported.</summary>
public enum ReportReason
{
    Other = 0,
    Spam,
    Insult,
    Inappropriate,
    Fraud,
}

/// <summary>Where the reported behaviour was seen.</summary>
public enum ReportContext
{
    Profile = 0,
    GeoChat,
    PrivateMessage,
}

/// <summary>What a moderator ruled.</summary>
public enum ModerationAction
{
    NoViolation = 0,
    Warning,
    ChatBan,
    /// <summary>A ban lifted; recorded by the lift, never sent as a decision.</summary>
    LiftBan,
}

/// <summary>Which messages of the target a decision removes.</summary>
public enum ModerationPurge
{
    NoMessage = 0,
    /// <summary>The geo chat message of the decision.</summary>
    Message,
    AllGeoMessages,
    AllPrivateMessages,
    AllMessages,
}

/// <summary>Where a decision came from: the report queue, or a moderator acting on their own (kept as Admin).</summary>
public enum DecisionSource
{
    Reports = 0,
    Manual,
    Admin,
}

/// <summary>The topics a player gets e-mails (or site notices) about.</summary>
public enum NotificationTopic
{
    RatingPeriodOpen = 0,
    /// <summary>Sign-in and account security; always on.</summary>
    Security,
    Games,
    Tournaments,
    PrivateMessages,
    News,
}
