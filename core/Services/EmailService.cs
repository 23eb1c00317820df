using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

/// <summary>Sends through an SmtpClient of its own (a pickup directory in Development and tests), from "Smtp:From".</summary>
public class EmailService(SmtpClient smtp, IConfiguration configuration) : IEmailService
{
    public Task InformVenueClaimSubmittedAsync(string venueName, int venueId, string claimantName, string role, string? contact) =>
        SendAsync(configuration["Smtp:AdminEmail"]!, $"Venue claim: {venueName}",
            $"Venue: {venueName} (#{venueId})\nClaimant: {claimantName}\nRole: {role}\nContact: {contact ?? "N/A"}", CancellationToken.None);

    public Task SendEmailVerificationAsync(string email, string link, CancellationToken cancellationToken = default) =>
        SendAsync(email, "Confirm your e-mail address", $"Open this link to confirm your address:\n{link}", cancellationToken);

    private async Task SendAsync(string to, string subject, string body, CancellationToken cancellationToken)
    {
        using var mail = new MailMessage(configuration["Smtp:From"]!, to, subject, body);
        await smtp.SendMailAsync(mail, cancellationToken);
    }
}

/// <summary>The cooldowns of "Smtp:CooldownMinutes" (default 60), kept in memory.</summary>
public class EmailCooldownService(IConfiguration configuration, TimeProvider timeProvider) : IEmailCooldownService
{
    private readonly Dictionary<(EmailPurpose, string), DateTimeOffset> _lastSent = new();

    private readonly TimeSpan _cooldown = TimeSpan.FromMinutes(configuration.GetValue("Smtp:CooldownMinutes", 60));

    public bool TryConsume(EmailPurpose purpose, string key)
    {
        var now = timeProvider.GetUtcNow();
        lock (_lastSent)
        {
            if (_lastSent.TryGetValue((purpose, key), out var last) && now - last < _cooldown)
            {
                return false;
            }
            _lastSent[(purpose, key)] = now;
            return true;
        }
    }
}
