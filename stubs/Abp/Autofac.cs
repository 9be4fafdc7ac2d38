// Stand-in for Volo.Abp.Autofac (not served by the registry): Autofac as the container, with
// property injection of unset public properties into the project's own classes.
using Autofac;
using Autofac.Core.Resolving.Pipeline;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;

namespace Microsoft.Extensions.Hosting
{
    public static class AbpAutofacExtensions
    {
        public static IHostBuilder UseAutofac(this IHostBuilder hostBuilder) =>
            hostBuilder.UseServiceProviderFactory(new AutofacServiceProviderFactory(EnablePropertyInjection));

        private static void EnablePropertyInjection(ContainerBuilder builder)
        {
            builder.ComponentRegistryBuilder.Registered += (_, registered) =>
            {
                var type = registered.ComponentRegistration.Activator.LimitType;
                if (type.Namespace?.StartsWith("gardenor", StringComparison.Ordinal) != true)
                {
                    return;
                }
                registered.ComponentRegistration.PipelineBuilding += (_, pipeline) =>
                    pipeline.Use(PipelinePhase.Activation, MiddlewareInsertionMode.EndOfPhase, (context, next) =>
                    {
                        next(context);
                        if (context.NewInstanceActivated)
                        {
                            context.InjectUnsetProperties(context.Instance!);
                        }
                    });
            };
        }
    }
}
