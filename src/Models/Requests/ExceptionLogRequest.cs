/*
 * Client exception report: Message and AppVersion must be set, while device info, stack trace and
 * extra data may be null.
 */
namespace ALDENO.API.Models.Requests;

public class ExceptionLogRequest
{
    public required string Message { get; set; }
    public required Version AppVersion { get; set; }
    public string? DeviceInfo { get; set; }
    public string? StackTrace { get; set; }
    public Dictionary<string, object>? AdditionalInfo { get; set; }
}
