using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

/// <summary>Sends the mails through the SMTP client of the "Smtp" settings, from "Smtp:From".</summary>
public class EmailService(SmtpClient smtp, IConfiguration configuration) : IEmailService
{
    public async Task InformVenueClaimSubmittedAsync(string venueName, int venueId, string claimantName, string role, string? contact)
    {
        using var mail = new MailMessage(configuration["Smtp:From"]!, configuration["Smtp:AdminEmail"]!)
        {
            Subject = $"Venue claim: {venueName}",
            Body = $"Venue: {venueName} (#{venueId})\nClaimant: {claimantName}\nRole: {role}\nContact: {contact ?? "N/A"}",
        };
        await smtp.SendMailAsync(mail);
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
