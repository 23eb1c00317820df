/*
 * Restricts Swagger JSON and UI paths to callers whose address falls in a network from
 * "Swagger:AllowedNetworks", then adds the Swagger middleware after the gate. The networks are
 * parsed once at startup; entries that do not parse are dropped, and with no valid entries every
 * Swagger request gets 403.
 */
using System.Net;

namespace ALDENO.API.DI;

public static class SwaggerIpRestrictionExtensions
{
    private const string SwaggerPathPrefix = "/swagger";

    public static WebApplication UseSwaggerWithIpRestriction(this WebApplication app)
    {
        var allowedNetworks = ParseAllowedNetworks(app.Configuration);

        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments(SwaggerPathPrefix) &&
                !IsAllowed(context.Connection.RemoteIpAddress, allowedNetworks))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            await next();
        });

        app.UseSwagger();
        app.UseSwaggerUI();

        return app;
    }

    private static List<IPNetwork> ParseAllowedNetworks(IConfiguration configuration)
    {
        var raw = configuration.GetSection("Swagger:AllowedNetworks").Get<string[]>() ?? [];

        var networks = new List<IPNetwork>();
        foreach (var entry in raw)
        {
            if (IPNetwork.TryParse(entry, out var network))
            {
                networks.Add(network);
            }
        }

        return networks;
    }

    private static bool IsAllowed(IPAddress? remoteIp, List<IPNetwork> allowedNetworks)
    {
        if (remoteIp == null)
        {
            return false;
        }

        if (remoteIp.IsIPv4MappedToIPv6)
        {
            remoteIp = remoteIp.MapToIPv4();
        }

        return allowedNetworks.Any(network => network.Contains(remoteIp));
    }
}
