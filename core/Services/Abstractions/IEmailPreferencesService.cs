using ALDENO.Types;

namespace ALDENO.Services.Abstractions;

/// <summary>A player's e-mail topics, read and switched by the player or with the durable token of their mails.</summary>
public interface IEmailPreferencesService
{
    /// <summary>Null when the player has no e-mail address to have preferences for.</summary>
    Task<EmailPreferences?> GetAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>Switches only the topics listed.</summary>
    Task<EmailPreferencesResult> SetAsync(int userId, IReadOnlyDictionary<NotificationTopic, bool> changes, CancellationToken cancellationToken = default);

    /// <summary>The preferences of the token's player; null for a token that names none.</summary>
    Task<EmailPreferences?> GetByTokenAsync(string token, CancellationToken cancellationToken = default);

    /// <summary>Switches only the topics listed, for the token's player (InvalidToken for a token that names none).</summary>
    Task<EmailPreferencesResult> SetByTokenAsync(string token, IReadOnlyDictionary<NotificationTopic, bool> changes, CancellationToken cancellationToken = default);

    /// <summary>The language of the token's account, null when unknown; changes nothing.</summary>
    Task<string?> GetLanguageByTokenAsync(string token, CancellationToken cancellationToken = default);
}

public class EmailPreferences
{
    public string? Email { get; set; }
    public bool EmailVerified { get; set; }
    public List<EmailTopicState> Topics { get; set; } = [];
}

public record EmailTopicState(NotificationTopic Topic, bool Enabled, bool Locked, bool HasEmails);

/// <summary>The preferences after the change, or before it when Error is set.</summary>
public record EmailPreferencesResult(EmailPreferencesError? Error, EmailPreferences Preferences);

public enum EmailPreferencesError
{
    NotFound,
    /// <summary>No topic, or one that is not known.</summary>
    BadRequest,
    InvalidToken,
    /// <summary>A topic switched on for an address that is not verified.</summary>
    EmailNotVerified,
    /// <summary>A mandatory topic switched off.</summary>
    TopicLocked,
}
