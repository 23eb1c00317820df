using ALDENO.Types;

namespace ALDENO.Services.Abstractions;

/// <summary>A player's e-mail topics.</summary>
public interface IEmailPreferencesService
{
    /// <summary>Null when the player has no preferences.</summary>
    Task<EmailPreferences?> GetAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>Switches only the topics listed.</summary>
    Task<EmailPreferencesResult> SetAsync(int userId, IReadOnlyDictionary<NotificationTopic, bool> changes, CancellationToken cancellationToken = default);
}

public class EmailPreferences
{
    public string? Email { get; set; }
    public bool EmailVerified { get; set; }
    public List<EmailTopicState> Topics { get; set; } = [];
}

public record EmailTopicState(NotificationTopic Topic, bool Enabled, bool Locked, bool HasEmails);

public record EmailPreferencesResult(EmailPreferencesError? Error, EmailPreferences Preferences);

public enum EmailPreferencesError
{
    NotFound,
}
