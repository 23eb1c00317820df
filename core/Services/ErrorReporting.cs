/*
 * Logs an error and, when a super administrator chat is configured, sends the error's type,
 * message and optionally its stack trace there through the Telegram bot. Register hooks both
 * process-wide exception events into this same reporting path.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using ALDENO.Configuration;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

/// <summary>Logs errors and sends them to the super administrator's Telegram chat.</summary>
public class ErrorReporting(ITelegramBotClient bot, AldenoConfiguration configuration, ILogger<ErrorReporting> logger) : IErrorReporting
{
    public void Register()
    {
        // The handler waits for the report to finish, because the process may end as soon as an
        // unhandled-exception handler returns.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            ReportErrorToAdminAsync("Unhandled exception", (Exception)e.ExceptionObject, true).Wait();
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // The report task is not awaited here, and SetObserved marks the task exception as
            // handled.
            _ = ReportErrorToAdminAsync("Unobserved task exception", e.Exception, true);
            e.SetObserved();
        };
    }

    public async Task ReportErrorToAdminAsync(string message, Exception exception, bool includeStackTrace)
    {
        logger.LogError(exception, "{Message}", message);
        // Without a configured super administrator, only the log entry is written.
        if (configuration.SuperAdmin is not long admin)
        {
            return;
        }

        var text = $"{message}: {exception.GetType().Name}: {exception.Message}";
        if (includeStackTrace)
        {
            text += "\n" + exception.StackTrace;
        }

        try
        {
            // The text is cut to 4000 characters, which stays under Telegram's 4096-character
            // limit for one message.
            await bot.SendMessage(admin, text.Length > 4000 ? text[..4000] : text);
        }
        catch (Exception e)
        {
            // A failed send is only logged, so reporting never throws back into the caller or into
            // the event handlers.
            logger.LogWarning(e, "Could not send the error report to the administrator");
        }
    }
}
