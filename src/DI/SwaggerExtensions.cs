/*
 * Sets up Swagger generation for the API: a single "v1" document, with non-nullable reference
 * types shown as required. A global JWT bearer security scheme is added, custom operation,
 * parameter and document filters are registered, and endpoint summaries come from the assembly's
 * XML documentation file.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using System.Reflection;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ALDENO.API.DI
{
    public static class SwaggerExtensions
    {
        public static IServiceCollection ConfigureSwagger(this IServiceCollection services)
        {
            services.AddEndpointsApiExplorer();

            services.AddSwaggerGen(opt =>
            {
                opt.SwaggerDoc("v1", new OpenApiInfo { Title = "ALDENO.API", Version = "v1" });
                opt.SupportNonNullableReferenceTypes();
                opt.NonNullableReferenceTypesAsRequired();
                // References to other schemas are wrapped in allOf, so a property that points to a
                // shared schema can still carry its own description.
                opt.UseAllOfToExtendReferenceSchemas();
                opt.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    In = ParameterLocation.Header,
                    Description = "Please enter token",
                    Name = "Authorization",
                    Type = SecuritySchemeType.Http,
                    BearerFormat = "JWT",
                    Scheme = "bearer"
                });

                // This applies the bearer requirement to every operation in the document.
                // AuthOperationFilter, registered next, can adjust it for each operation.
                opt.AddSecurityRequirement(doc => new OpenApiSecurityRequirement
                {
                    [new OpenApiSecuritySchemeReference("Bearer", doc)] = new List<string>()
                });
                opt.OperationFilter<AuthOperationFilter>();
                opt.ParameterFilter<NullableParameterFilter>();
                opt.DocumentFilter<EnumsDocumentFilter>();
                // The XML file is named after the executing assembly and read from the output
                // directory, so the build must emit documentation there for the summaries to
                // appear.
                var xmlFilename = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFilename);
                opt.IncludeXmlComments(xmlPath);
            });
            return services;
        }
    }

    public class EnumsDocumentFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            var enums = new List<Type>();

            foreach (var type in enums)
            {
                swaggerDoc.Components!.Schemas!.Add(type.Name, new OpenApiSchema
                {
                    Type = JsonSchemaType.String,
                    Enum = Enum.GetNames(type).Select(n => (JsonNode)JsonValue.Create(n)!).ToList()
                });
            }
        }
    }
}
