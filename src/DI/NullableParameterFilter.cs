using System.Reflection;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ALDENO.API.DI;

/// <summary>
/// Marks parameters that have <see cref="Nullable{T}"/> types as non-required in OpenAPI.
///
/// This keeps optional query utilities (e.g., placeOnly, cachedOnly) optional in the
/// generated swagger.json while allowing the backend nullable value types.
/// </summary>
public class NullableParameterFilter : IParameterFilter
{
    private readonly NullabilityInfoContext _nullabilityContext = new();

    public void Apply(IOpenApiParameter parameter, ParameterFilterContext context)
    {
        if (context.ParameterInfo == null)
        {
            return;
        }

        var nullabilityInfo = _nullabilityContext.Create(context.ParameterInfo);

        // Uses write nullability, which covers both Nullable value types and annotated nullable
        // references.
        if (nullabilityInfo.WriteState != NullabilityState.Nullable)
        {
            return;
        }

        if (parameter is not OpenApiParameter concreteParameter)
        {
            return;
        }

        concreteParameter.Required = false;

        if (concreteParameter.Schema is OpenApiSchema concreteSchema)
        {
            // A schema with no type is assumed to be a string before null is added.
            concreteSchema.Type = (concreteSchema.Type ?? JsonSchemaType.String) | JsonSchemaType.Null;
        }
    }
}
