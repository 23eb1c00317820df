using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

/// <summary>Sends through the registered SmtpClient (a pickup directory in Development and tests), one mail at a time.</summary>
public class EmailService(SmtpClient smtp, IConfiguration configuration) : IEmailService
{
    private readonly SemaphoreSlim _one = new(1, 1);

    public Task SendEmailVerificationAsync(string email, string link, CancellationToken cancellationToken = default) =>
        SendAsync(email, "Confirm your e-mail address", $"Open this link to confirm your address:\n{link}", cancellationToken);

    private async Task SendAsync(string to, string subject, string body, CancellationToken cancellationToken)
    {
        using var mail = new MailMessage(configuration["Smtp:From"]!, to, subject, body);
        // One SmtpClient sends one mail at a time.
        await _one.WaitAsync(cancellationToken);
        try
        {
            await smtp.SendMailAsync(mail, cancellationToken);
        }
        finally
        {
            _one.Release();
        }
    }
}
