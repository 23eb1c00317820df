using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace ALDENO.API.Services;

/// <summary>
/// Reports feedback when the rate limiter rejects a request.
/// </summary>
public interface IRateLimitRejectionReporter
{
    /// <summary>Records one feedback report for a rejected request.</summary>
    Task ReportAsync(HttpContext httpContext);
}
