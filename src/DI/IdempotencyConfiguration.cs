/*
 * Registers and wires idempotency. AddIdempotency adds validated options, a scoped repository
 * built on the "Default" connection string, and a hosted cleanup service.
 * UseIdempotencySupportedHeader and UseIdempotency then add the advertising header and the
 * key-handling middleware to the request pipeline.
 */
using Microsoft.Extensions.Options;
using ALDENO.API.Configuration;
using ALDENO.API.Idempotency;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.API.DI;

public static class IdempotencyConfiguration
{
    /// <summary>
    /// Registers the idempotency options, store and cleanup service. Pair with
    /// <see cref="UseIdempotency"/> and <see cref="UseIdempotencySupportedHeader"/>.
    /// </summary>
    public static IServiceCollection AddIdempotency(this IServiceCollection services, IConfiguration configuration)
    {
        // ValidateOnStart makes a zero or negative interval, or a negative MaxResponseBytes, fail
        // host startup rather than the first request that reads the options; MaxResponseBytes of 0
        // still passes.
        services.AddOptions<IdempotencyOptions>()
            .Bind(configuration.GetSection("Idempotency"))
            .Validate(o => o.Retention > TimeSpan.Zero && o.InProgressTimeout > TimeSpan.Zero &&
                           o.CleanupInterval > TimeSpan.Zero && o.MaxResponseBytes >= 0,
                "Idempotency: Retention, InProgressTimeout and CleanupInterval must be positive, MaxResponseBytes non-negative.")
            .ValidateOnStart();

        services.AddScoped<IIdempotencyRepository>(sp => ActivatorUtilities.CreateInstance<IdempotencyRepository>(sp, configuration.GetConnectionString("Default")));

        services.AddHostedService<IdempotencyCleanupService>();
        return services;
    }

    /// <summary>
    /// Emits the <c>Idempotency-Supported: 1</c> response header when idempotency is enabled.
    /// </summary>
    public static IApplicationBuilder UseIdempotencySupportedHeader(this IApplicationBuilder app)
    {
        // Resolved once, when the pipeline is built. IOptions computes its value only once, so a
        // change to Enabled after startup is not seen by this middleware.
        var options = app.ApplicationServices.GetRequiredService<IOptions<IdempotencyOptions>>();
        return app.Use(next => context =>
        {
            if (options.Value.Enabled)
            {
                // Added in OnStarting so the header is set just before headers go out, whatever
                // later middleware writes. Passing the response as state lets the callback be
                // static.
                context.Response.OnStarting(static state =>
                {
                    ((HttpResponse)state).Headers[IdempotencyHeaders.Supported] = "1";
                    return Task.CompletedTask;
                }, context.Response);
            }

            return next(context);
        });
    }

    /// <summary>
    /// Adds the middleware that handles <c>Idempotency-Key</c> on requests.
    /// </summary>
    public static IApplicationBuilder UseIdempotency(this IApplicationBuilder app)
        => app.UseMiddleware<IdempotencyMiddleware>();
}
