// Stand-in for Volo.Abp.ObjectMapping and Volo.Abp.AutoMapper (not served by the registry): a
// registered IObjectMapper<TSource, TDestination> wins, else AutoMapper maps with the profiles
// added through AbpAutoMapperOptions.
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    public interface IObjectMapper<in TSource, TDestination>
    {
        TDestination Map(TSource source);
        TDestination Map(TSource source, TDestination destination);
    }

    public interface IAutoObjectMappingProvider
    {
        TDestination Map<TSource, TDestination>(object source);
        TDestination Map<TSource, TDestination>(TSource source, TDestination destination);
    }

    public class DefaultObjectMapper : IObjectMapper, ITransientDependency
    {
        private readonly IServiceProvider ServiceProvider;

        public DefaultObjectMapper(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public TDestination Map<TSource, TDestination>(TSource source)
        {
            if (source == null)
            {
                return default!;
            }
            var specific = ServiceProvider.GetService<IObjectMapper<TSource, TDestination>>();
            return specific != null
                ? specific.Map(source)
                : ServiceProvider.GetRequiredService<IAutoObjectMappingProvider>().Map<TSource, TDestination>(source);
        }

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            var specific = ServiceProvider.GetService<IObjectMapper<TSource, TDestination>>();
            return specific != null
                ? specific.Map(source, destination)
                : ServiceProvider.GetRequiredService<IAutoObjectMappingProvider>().Map(source, destination);
        }
    }

    public class AbpObjectMappingModule : AbpModule
    {
        public override void PreConfigureServices(ServiceConfigurationContext context)
        {
            // Classes implementing IObjectMapper<TSource, TDestination> are exposed under that interface.
            context.Services.OnExposing(exposing =>
            {
                foreach (var mapperInterface in exposing.ImplementationType.GetInterfaces()
                             .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IObjectMapper<,>)))
                {
                    exposing.ExposedTypes.Add(new ServiceIdentifier(mapperInterface));
                }
            });
        }
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Action<IMapperConfigurationExpression>> Configurators { get; } = new();

        /// <summary>
        /// The validate argument is ignored in this stub; in ABP, true also checks the added
        /// profiles' configuration for validity when the mapper is built.
        /// </summary>
        public void AddMaps<TModule>(bool validate = false)
        {
            var assembly = typeof(TModule).Assembly;
            Configurators.Add(cfg => cfg.AddMaps(assembly));
        }
    }

    public class AutoMapperAutoObjectMappingProvider : IAutoObjectMappingProvider
    {
        private readonly IMapper Mapper;

        public AutoMapperAutoObjectMappingProvider(IMapper mapper)
        {
            Mapper = mapper;
        }

        public TDestination Map<TSource, TDestination>(object source) => Mapper.Map<TDestination>(source);

        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination) => Mapper.Map(source, destination);
    }

    [DependsOn(typeof(AbpObjectMappingModule))]
    public class AbpAutoMapperModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IMapper>(sp =>
            {
                var options = sp.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
                var configuration = new MapperConfiguration(cfg =>
                {
                    foreach (var configurator in options.Configurators)
                    {
                        configurator(cfg);
                    }
                });
                return configuration.CreateMapper(sp.GetService);
            });
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using Volo.Abp.AutoMapper;

    public static class AbpAutoMapperServiceCollectionExtensions
    {
        /// <summary>
        /// TContext is ignored here and only the shared AutoMapper provider is added, while ABP
        /// also registers an object mapper and a provider tied to TContext.
        /// </summary>
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            services.TryAddTransient<IAutoObjectMappingProvider, AutoMapperAutoObjectMappingProvider>();
            return services;
        }
    }
}
