using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace ALDENO.API.DI;

/// <summary>
/// Non-production environments must not be indexed by search engines.
/// </summary>
public static class NoIndexExtensions
{
    public const string RobotsTagHeader = "X-Robots-Tag";
    public const string RobotsTagValue = "noindex, nofollow";
    public const string RobotsTxtPath = "/robots.txt";

    // Crawling stays allowed so crawlers can see the noindex header, which is the real guard.
    public const string RobotsTxt = "User-agent: *\nAllow: /\n";

    /// <summary>
    /// Outside production the API host gets the noindex header and its own Allow-all
    /// robots.txt. Returns the app for chaining.
    /// </summary>
    public static WebApplication UseNoIndexOutsideProduction(this WebApplication app)
    {
        // Production gets neither the header nor the robots.txt handler.
        if (app.Environment.IsProduction())
            return app;
        // Registered before endpoint mapping so robots.txt is served instead of a 404.
        app.Use(next => context =>
        {
            // Registered for every response, including errors and the robots.txt reply, so no page
            // on this host lacks the noindex header.
            context.Response.OnStarting(static state =>
            {
                ((HttpResponse)state).Headers[RobotsTagHeader] = RobotsTagValue;
                return Task.CompletedTask;
            }, context.Response);

            // The path match ignores case; other methods on this path pass to the rest of the
            // pipeline.
            if (context.Request.Path.Equals(RobotsTxtPath, StringComparison.OrdinalIgnoreCase)
                && (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method)))
            {
                context.Response.ContentType = "text/plain; charset=utf-8";
                // HEAD gets the status and headers with no body.
                return HttpMethods.IsHead(context.Request.Method)
                    ? Task.CompletedTask
                    : context.Response.WriteAsync(RobotsTxt, context.RequestAborted);
            }

            return next(context);
        });
        return app;
    }
}
