/*
 * Reports whether the database can be reached and the server's UTC time. Records an error reported
 * by a client twice, as a warning in the log and as a stored row with its time and the extra data
 * as JSON.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Database;
using ALDENO.DataProviders.Models;
using ALDENO.Services.Abstractions;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Core;

public class SystemService(AldenoDbContext db, TimeProvider timeProvider, ILogger<SystemService> logger) : ISystemService
{
    public async Task<SystemStatusResponse> GetSystemStatusAsync() => new()
    {
        IsDatabaseAvailable = await db.Database.CanConnectAsync(),
        ServerTime = timeProvider.GetUtcNow().UtcDateTime,
    };

    public void LogException(int userId, string message, string? stackTrace, string? deviceInfo, Version appVersion,
        Dictionary<string, object>? additionalInfo)
    {
        logger.LogWarning("Client {AppVersion} of player {PlayerId} reported: {Message}", appVersion, userId, message);
        // Null additional info stays null; otherwise the dictionary is stored as JSON text.
        db.ClientExceptionLogs.Add(new ClientExceptionLogModel
        {
            UserId = userId,
            Message = message,
            StackTrace = stackTrace,
            DeviceInfo = deviceInfo,
            AppVersion = appVersion.ToString(),
            AdditionalInfo = additionalInfo is null ? null : JsonSerializer.Serialize(additionalInfo),
            CreatedAt = timeProvider.GetUtcNow().UtcDateTime,
        });
        // The save is synchronous, so the call returns only after the row is written.
        db.SaveChanges();
    }
}
