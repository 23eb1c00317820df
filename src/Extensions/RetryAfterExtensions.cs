/*
 * Writes Retry-After as whole seconds, rounding up and never below 1: 1.2 s gives 2, while zero or
 * negative gives 1.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;

namespace ALDENO.API.Extensions;

public static class RetryAfterExtensions
{
    public static void SetRetryAfter(this HttpResponse response, TimeSpan retryAfter)
    {
        int seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
        response.Headers.RetryAfter = seconds.ToString(CultureInfo.InvariantCulture);
    }
}
