using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ALDENO.API.Auth;
using ALDENO.Types;

namespace ALDENO.API.Middleware;

/// <summary>
/// Pushes the app the caller identified through <c>X-Client-App</c> / <c>X-Client-Version</c> into a log scope
/// for the request, so `ClientApp`/`ClientVersion` travel with every log line without threading anything through
/// call sites.
/// <para/>
/// Absent-header requests pass through untouched — no empty scope.
/// </summary>
public class ClientLogScopeMiddleware(RequestDelegate _next, ILogger<ClientLogScopeMiddleware> _logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        var app = ClientDescriptor.ParseApp(context.Request.Headers[ClientDescriptor.AppHeader]);
        var version = ClientDescriptor.ParseVersion(context.Request.Headers[ClientDescriptor.VersionHeader]);

        // Only requests carrying at least one of the two headers open a scope, so log lines stay
        // free of null client fields otherwise.
        if (app == null && version == null)
        {
            await _next(context);
            return;
        }

        // The scope is disposed after the rest of the pipeline finishes, so everything logged
        // downstream for this request carries it.
        using (_logger.BeginScope("ClientApp:{ClientApp} ClientVersion:{ClientVersion}", app, version))
        {
            await _next(context);
        }
    }
}
