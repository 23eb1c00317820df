using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Services.Abstractions;

/// <summary>Reports failures to the logs and to the super administrator.</summary>
public interface IErrorReporting
{
    /// <summary>Reports the process's unhandled and unobserved exceptions from now on.</summary>
    void Register();

    Task ReportErrorToAdminAsync(string message, Exception exception, bool includeStackTrace);
}

public static class ErrorEndpointsExtensions
{
    /// <summary>Ends the exception-handler branch: reports the exception and answers 500 with an ErrorResponse.</summary>
    public static IApplicationBuilder MapErrorEndpoints(this IApplicationBuilder app, IErrorReporting reporting)
    {
        app.Run(async context =>
        {
            var feature = context.Features.Get<IExceptionHandlerFeature>();
            if (feature?.Error is { } error)
            {
                _ = reporting.ReportErrorToAdminAsync($"{context.Request.Method} {feature.Path} failed", error, true);
            }

            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsJsonAsync(new ErrorResponse
            {
                ErrorCode = ErrorCode.InternalServerError,
                Title = "Internal Server Error",
                Status = StatusCodes.Status500InternalServerError,
                Detail = "An unexpected error occurred."
            });
        });
        return app;
    }
}
