/*
 * Replaces the framework's automatic response to failed model validation with a 400 ErrorResponse
 * whose "errors" extension maps each failing field to its messages. It is set through the options
 * pattern, so it applies wherever automatic model validation runs.
 */
using Microsoft.AspNetCore.Mvc;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.DI;

public static class ApiBehaviorExtensions
{
    public static IServiceCollection ConfigureApiBehavior(this IServiceCollection services)
    {
        services.Configure<ApiBehaviorOptions>(options =>
        {
            options.InvalidModelStateResponseFactory = context =>
            {
                var errorResponse = new ErrorResponse
                {
                    ErrorCode = ErrorCode.ValidationError,
                    Title = "Validation Failed",
                    Status = 400,
                    Detail = "One or more validation errors occurred.",
                };

                // Only keys with at least one error are kept, each with its messages in order; a
                // "Name" field failing two rules gives "Name": [first message, second message].
                var errors = context.ModelState
                    .Where(kvp => kvp.Value?.Errors is { Count: > 0 })
                    .ToDictionary(
                        kvp => kvp.Key,
                        kvp => kvp.Value!.Errors.Select(e => e.ErrorMessage).ToArray()
                    );
                errorResponse.Extensions["errors"] = errors;

                var result = new BadRequestObjectResult(errorResponse);
                result.ContentTypes.Add("application/json");

                return result;
            };
        });

        return services;
    }
}
