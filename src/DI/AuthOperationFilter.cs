/*
 * Swagger operation filter that empties the security requirements of any operation whose method,
 * or declaring type, carries AllowAnonymous, so the document shows those operations need no
 * credentials.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ALDENO.API.DI;

public class AuthOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        var isAnonymous = context.MethodInfo.GetCustomAttributes(typeof(AllowAnonymousAttribute), true).Length > 0
            || context.MethodInfo.DeclaringType?.GetCustomAttributes(typeof(AllowAnonymousAttribute), true).Any() == true;

        if (isAnonymous)
        {
            operation.Security = new List<OpenApiSecurityRequirement>();
        }
    }
}
