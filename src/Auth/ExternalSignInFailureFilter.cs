using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using ALDENO.API.Configuration;
using ALDENO.API.Controllers;
using ALDENO.Services.Abstractions;
using ALDENO.Types.ApiResponses;

namespace ALDENO.API.Auth;

/// <summary>
/// Turns an exception thrown after an external provider returned into a failure the client can
/// handle: a 500 error response when <c>showData</c> is set, otherwise a redirect to the
/// failure URL.
/// </summary>
public sealed class ExternalSignInFailureAttribute : TypeFilterAttribute
{
    public ExternalSignInFailureAttribute(string scheme) : base(typeof(ExternalSignInFailureFilter))
    {
        // Passed to the filter's constructor as the first argument, ahead of the services resolved
        // from dependency injection.
        Arguments = [scheme];
    }
}

internal sealed class ExternalSignInFailureFilter(
    string _scheme,
    AppSettings _appSettings,
    IErrorReporting _errorReporting,
    ILogger<ExternalSignInFailureFilter> _logger) : IAsyncExceptionFilter
{
    public async Task OnExceptionAsync(ExceptionContext context)
    {
        var httpContext = context.HttpContext;
        // A client that gave up mid-round-trip owes nobody a page.
        if (context.Exception is OperationCanceledException && httpContext.RequestAborted.IsCancellationRequested)
        {
            return;
        }
        // Re-authenticates against the provider's scheme only to recover the flow id for logging;
        // the properties may be null.
        var properties = (await httpContext.AuthenticateAsync(_scheme)).Properties;
        var flowId = properties?.GetString(TelegramOidcDefaults.FlowIdItem);
        _logger.LogError(context.Exception, "{Scheme} sign-in {FlowId} failed after the provider returned", _scheme, flowId);
        // Not awaited, so a slow or failing report does not delay the response.
        _errorReporting.ReportErrorToAdminAsync(
            $"{_scheme} sign-in {flowId} failed: {context.Exception.Message}", context.Exception, true);

        var request = httpContext.Request;
        // Anything other than a parseable "true" gets the redirect path.
        if (bool.TryParse(request.Query["showData"], out var showData) && showData)
        {
            context.Result = AldenoControllerBase.ErrorResult(ErrorCode.LoginSocialGenericError, _scheme + " sign-in failed.", 500, null);
        }
        else
        {
            var requested = request.Query["redirectUri"].ToString();
            // Only an allowed redirect target is used; anything else falls back to the default.
            var redirectUri = requested.Length > 0 && _appSettings.IsAllowedAuthRedirectUri(requested)
                ? requested : _appSettings.DefaultAuthRedirectUri;
            context.Result = new RedirectResult(AuthRedirectUrls.Failure(redirectUri, ErrorCode.LoginSocialGenericError));
        }
        // Without this the exception would continue past the filter despite the result being set.
        context.ExceptionHandled = true;
    }
}
