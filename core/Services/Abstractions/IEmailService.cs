using ALDENO.Types;

namespace ALDENO.Services.Abstractions;

/// <summary>The e-mails the service sends.</summary>
public interface IEmailService
{
    /// <summary>Tells the administrator ("Smtp:AdminEmail") of a claim on a venue.</summary>
    Task InformVenueClaimSubmittedAsync(string venueName, int venueId, string claimantName, string role, string? contact);

    /// <summary>The link that verifies the address.</summary>
    Task SendEmailVerificationAsync(string email, string link, CancellationToken cancellationToken = default);
}

/// <summary>Keeps related e-mails apart: at most one per cooldown for a purpose and key.</summary>
public interface IEmailCooldownService
{
    /// <summary>True, and the cooldown starts, when no mail went for this purpose and key within the cooldown.</summary>
    bool TryConsume(EmailPurpose purpose, string key);
}
