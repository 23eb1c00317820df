using ALDENO.Types.ApiResponses;

namespace ALDENO.Services.Abstractions;

public interface ISystemService
{
    Task<SystemStatusResponse> GetSystemStatusAsync();

    /// <summary>Stores a crash report sent by a client.</summary>
    void LogException(int userId, string message, string? stackTrace, string? deviceInfo, Version appVersion,
        Dictionary<string, object>? additionalInfo);
}
