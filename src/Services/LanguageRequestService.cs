/*
 * Saves a player's new-language request with the current UTC time from the injected clock, then
 * mails a plain-text summary of the same fields from the Smtp:From address.
 */
using System.Net.Mail;
using ALDENO.API.Models.Requests;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;

namespace ALDENO.API.Services;

/// <summary>Records a request for a new UI language and mails it to the address of "LanguageRequests:NotifyEmail".</summary>
public class LanguageRequestService(AldenoDbContext db, SmtpClient smtp, IConfiguration configuration, TimeProvider timeProvider)
    : ILanguageRequestService
{
    public async Task SubmitAsync(NewLanguageRequest request, int playerId, string accountEmail, string? client,
        CancellationToken cancellationToken = default)
    {
        db.LanguageRequests.Add(new LanguageRequestModel
        {
            Language = request.Language,
            Comment = request.Comment,
            ContactEmail = request.ContactEmail,
            UiLanguage = request.UiLanguage,
            CanHelpTranslate = request.CanHelpTranslate,
            PlayerId = playerId,
            AccountEmail = accountEmail,
            Client = client,
            CreatedAt = timeProvider.GetUtcNow().UtcDateTime,
        });
        // Saving comes first, so a failed send leaves the row stored while the exception from
        // SendMailAsync reaches the caller.
        await db.SaveChangesAsync(cancellationToken);

        // A missing address key gives null here, and the MailMessage constructor then throws after
        // the row is already saved.
        using var mail = new MailMessage(configuration["Smtp:From"]!, configuration["LanguageRequests:NotifyEmail"]!)
        {
            Subject = $"New language request: {request.Language}",
            Body = $"Language: {request.Language}\nUI language: {request.UiLanguage}\nCan help translate: {request.CanHelpTranslate}\n" +
                   $"Contact: {request.ContactEmail}\nPlayer: {playerId} {accountEmail}\nClient: {client}\n\n{request.Comment}",
        };
        await smtp.SendMailAsync(mail, cancellationToken);
    }
}
