namespace ALDENO.Services.Abstractions;

/// <summary>The mails the program sends.</summary>
public interface IEmailService
{
    /// <summary>The link that verifies the address.</summary>
    Task SendEmailVerificationAsync(string email, string link, CancellationToken cancellationToken = default);
}
