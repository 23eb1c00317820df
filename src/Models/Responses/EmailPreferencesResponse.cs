using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.API.Models.Responses;

/// <summary>The current state of email topics for the current player (the same data for both the website and single-click
/// unsubscribes). The address may be given masked — the web toggles switch the state via the PATCH method,
/// the address is unchanged and the full one is not displayed.</summary>
public class EmailPreferencesResponse
{
    /// <summary>The account mailbox, possibly masked (the first letter and the domain are visible).</summary>
    public string? Email { get; set; }

    /// <summary>Whether the mailbox is confirmed (it is verified by a code sent by email). The email topics are switched only for verified
    /// addresses (the server rejects enabling for an unconfirmed one); the general status of the mailbox in the profile section is for the UI.</summary>
    public bool EmailVerified { get; set; }

    /// <summary>The topics in a consistent order.</summary>
    public List<EmailTopicResponse> Topics { get; set; } = [];

    /// <summary>Factory: from the service model; whether to mask the address is the decision of the controller.</summary>
    internal static EmailPreferencesResponse From(EmailPreferences preferences, bool maskEmail) => new()
    {
        Email = maskEmail ? Mask(preferences.Email) : preferences.Email,
        EmailVerified = preferences.EmailVerified,
        Topics = preferences.Topics.Select(topic => new EmailTopicResponse
        {
            Topic = topic.Topic, Enabled = topic.Enabled, Locked = topic.Locked, HasEmails = topic.HasEmails,
        }).ToList(),
    };

    /// <summary>Masking: the first letter and the domain are visible.</summary>
    internal static string? Mask(string? email)
    {
        // No @ gives -1 and a leading @ gives 0; in both cases, and for null, the address comes
        // back unmasked.
        var at = email?.IndexOf('@') ?? -1;
        return at > 0 ? $"{email![0]}***{email[at..]}" : email;
    }
}

/// <summary>The state of one email topic.</summary>
public class EmailTopicResponse
{
    /// <summary>The subject.</summary>
    public NotificationTopic Topic { get; set; }

    /// <summary>Whether to send emails.</summary>
    public bool Enabled { get; set; }

    /// <summary>The topic is mandatory (security) — the UI locks in the "enabled" state, there is no PATCH for it.</summary>
    public bool Locked { get; set; }

    /// <summary>Whether emails go for this topic at all — if false, the UI hides its switch (live topics like
    /// <see cref="NotificationTopic.RatingPeriodOpen" /> that are delivered only by the site).</summary>
    public bool HasEmails { get; set; }
}
