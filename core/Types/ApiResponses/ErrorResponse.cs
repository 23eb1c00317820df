using Microsoft.AspNetCore.Mvc;

namespace ALDENO.Types.ApiResponses;

/// <summary>
/// The error body of every failed request: a ProblemDetails with the application's error code.
/// </summary>
public class ErrorResponse : ProblemDetails
{
    public ErrorCode ErrorCode { get; set; }
}
