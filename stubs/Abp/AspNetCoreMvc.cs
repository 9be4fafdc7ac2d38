// Stand-in for Volo.Abp.AspNetCore.Mvc (not served by the registry): ABP's conventional HTTP API.
// Every app service of the module assemblies is served at api/app/<service>/...; each request
// runs in a unit of work; exceptions come back as {"error":{"code","message"}}.
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;
using Volo.Abp.Validation;

namespace Volo.Abp.AspNetCore.Mvc
{
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var serviceTypes = context.Services.GetSingletonInstance<IModuleContainer>().Modules
                .Select(m => m.Type.Assembly).Distinct()
                .Where(a => a != typeof(AbpAspNetCoreMvcModule).Assembly)
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericType && t.Name.EndsWith("AppService") && typeof(IApplicationService).IsAssignableFrom(t))
                .ToList();

            context.Services.AddControllers(options =>
                {
                    options.Conventions.Add(new AbpServiceConvention());
                    options.Filters.Add(new AbpExceptionFilter());
                    options.Filters.Add(new AbpUnitOfWorkFilter());
                })
                .ConfigureApplicationPartManager(parts => parts.FeatureProviders.Add(new AppServiceControllerFeatureProvider(serviceTypes)));
            context.Services.Replace(ServiceDescriptor.Transient<IControllerActivator, ServiceBasedControllerActivator>());
        }
    }

    public class AppServiceControllerFeatureProvider : IApplicationFeatureProvider<ControllerFeature>
    {
        private readonly List<Type> ServiceTypes;

        public AppServiceControllerFeatureProvider(List<Type> serviceTypes)
        {
            ServiceTypes = serviceTypes;
        }

        public void PopulateFeature(IEnumerable<ApplicationPart> parts, ControllerFeature feature)
        {
            foreach (var type in ServiceTypes.Where(t => !feature.Controllers.Contains(t.GetTypeInfo())))
            {
                feature.Controllers.Add(type.GetTypeInfo());
            }
        }
    }

    /// <summary>
    /// Routes each app-service method by its name: the verb from its prefix, the rest (less Async)
    /// as a kebab-case segment, left out for the plain CRUD methods; id goes into the route, other
    /// simple parameters into the query, one complex parameter into the body (query for GET).
    /// </summary>
    public class AbpServiceConvention : IApplicationModelConvention
    {
        private static readonly (string Prefix, string Verb)[] Verbs =
        [
            ("GetList", "GET"), ("Get", "GET"), ("Create", "POST"), ("Add", "POST"), ("Insert", "POST"),
            ("Update", "PUT"), ("Delete", "DELETE"), ("Remove", "DELETE")
        ];

        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers.Where(c => typeof(IApplicationService).IsAssignableFrom(c.ControllerType)))
            {
                var type = controller.ControllerType.AsType();
                controller.ControllerName = ToKebabCase(type.Name[..^"AppService".Length]);
                var served = type.GetInterfaces()
                    .Where(i => i != typeof(IApplicationService) && typeof(IApplicationService).IsAssignableFrom(i))
                    .SelectMany(i => type.GetInterfaceMap(i).TargetMethods)
                    .ToHashSet();
                foreach (var action in controller.Actions.ToList())
                {
                    if (!served.Contains(action.ActionMethod))
                    {
                        controller.Actions.Remove(action);
                        continue;
                    }
                    Configure(controller.ControllerName, action);
                }
            }
        }

        private static void Configure(string serviceName, ActionModel action)
        {
            var name = action.ActionMethod.Name;
            if (name.EndsWith("Async"))
            {
                name = name[..^"Async".Length];
            }
            var (prefix, verb) = Verbs.FirstOrDefault(v => name.StartsWith(v.Prefix));
            verb ??= "POST";
            var segment = prefix != null && name == prefix ? "" : ToKebabCase(prefix != null ? name[prefix.Length..] : name);
            var template = "api/app/" + serviceName
                + (action.Parameters.Any(p => p.ParameterName == "id") ? "/{id}" : "")
                + (segment.Length > 0 ? "/" + segment : "");

            action.Selectors.Clear();
            action.Selectors.Add(new SelectorModel
            {
                AttributeRouteModel = new AttributeRouteModel { Template = template },
                ActionConstraints = { new HttpMethodActionConstraint([verb]) }
            });
            foreach (var parameter in action.Parameters)
            {
                var source = parameter.ParameterName == "id" ? BindingSource.Path
                    : IsSimple(parameter.ParameterType) || verb is "GET" or "DELETE" ? BindingSource.Query
                    : BindingSource.Body;
                parameter.BindingInfo = new BindingInfo { BindingSource = source };
            }
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal) || type == typeof(DateTime);
        }

        public static string ToKebabCase(string name) =>
            Regex.Replace(name, "(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", "-$1$2").ToLowerInvariant();
    }

    /// <summary>Runs each request in a unit of work, completed when the action succeeds; files are sent as files.</summary>
    public class AbpUnitOfWorkFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            using var uow = context.HttpContext.RequestServices.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
            var executed = await next();
            if (executed.Exception != null && !executed.ExceptionHandled)
            {
                return;
            }
            await uow.CompleteAsync(context.HttpContext.RequestAborted);
            if (executed.Result is ObjectResult { Value: IRemoteStreamContent content })
            {
                executed.Result = new FileStreamResult(content.GetStream(), content.ContentType) { FileDownloadName = content.FileName };
            }
        }
    }

    public class AbpExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            var exception = context.Exception is AggregateException { InnerException: { } inner } ? inner : context.Exception;
            var (status, code) = exception switch
            {
                BusinessException business => (403, business.Code),
                AbpValidationException => (400, null),
                EntityNotFoundException => (404, null),
                _ => (500, null)
            };
            context.Result = new ObjectResult(new { error = new { code, message = exception.Message } }) { StatusCode = status };
            context.ExceptionHandled = true;
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpApplicationBuilderExtensions
    {
        /// <summary>Initializes the modules of the application on the host's container.</summary>
        public static async Task InitializeApplicationAsync(this WebApplication app)
        {
            var application = app.Services.GetRequiredService<IAbpApplicationWithExternalServiceProvider>();
            app.Lifetime.ApplicationStopping.Register(() => application.ShutdownAsync().GetAwaiter().GetResult());
            await application.InitializeAsync(app.Services);
        }
    }
}
