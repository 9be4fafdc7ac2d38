// Stand-ins for Volo.Abp.Guids, Volo.Abp.MultiTenancy, Volo.Abp.Validation,
// Volo.Abp.FluentValidation and Volo.Abp.Json.Newtonsoft (not served by the registry).
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Validation;

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SimpleGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        string? Name { get; }
        IDisposable Change(Guid? id, string? name = null);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<string?> Current = new();

        public string? Name => Current.Value;

        /// <summary>
        /// The id argument is dropped, and only the name is kept and restored on dispose; ABP's
        /// CurrentTenant also carries the tenant id.
        /// </summary>
        public IDisposable Change(Guid? id, string? name = null)
        {
            var previous = Current.Value;
            Current.Value = name;
            return new DisposeAction(() => Current.Value = previous);
        }
    }

    public class TenantConfiguration
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    public interface ITenantStore
    {
        Task<TenantConfiguration?> FindAsync(string name);
    }

    /// <summary>Reads the tenants from the configuration section Tenants (Id, Name).</summary>
    public class DefaultTenantStore : ITenantStore, ITransientDependency
    {
        private readonly IConfiguration Configuration;

        public DefaultTenantStore(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public Task<TenantConfiguration?> FindAsync(string name)
        {
            var tenants = Configuration.GetSection("Tenants").Get<List<TenantConfiguration>>() ?? new();
            return Task.FromResult(tenants.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

namespace Volo.Abp.Validation
{
    public class AbpValidationException : AbpException
    {
        /// <summary>
        /// The messages are joined into Message and no ValidationErrors list is kept, unlike ABP's
        /// exception, which exposes the errors.
        /// </summary>
        public AbpValidationException(IList<string> validationErrors)
            : base("Your request is not valid: " + string.Join(" ", validationErrors))
        {
        }
    }

    public interface IObjectValidator
    {
        Task ValidateAsync(object validatingObject);
    }
}

namespace Volo.Abp.FluentValidation
{
    /// <summary>Registers every AbstractValidator of a module assembly under IValidator&lt;T&gt;.</summary>
    public class FluentValidationConventionalRegistrar : ConventionalRegistrarBase
    {
        public override void AddType(IServiceCollection services, Type type)
        {
            var validatorInterface = type.GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>));
            if (validatorInterface != null && !type.IsAbstract && !type.IsGenericTypeDefinition)
            {
                services.AddTransient(validatorInterface, type);
            }
        }
    }

    /// <summary>Runs the validators of the object's type; any failure is a validation error.</summary>
    public class FluentObjectValidator : IObjectValidator, ITransientDependency
    {
        private readonly IServiceProvider ServiceProvider;

        public FluentObjectValidator(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        public async Task ValidateAsync(object validatingObject)
        {
            var validatorType = typeof(IEnumerable<>).MakeGenericType(typeof(IValidator<>).MakeGenericType(validatingObject.GetType()));
            var errors = new List<string>();
            foreach (IValidator validator in (IEnumerable<object>)ServiceProvider.GetRequiredService(validatorType))
            {
                var result = await validator.ValidateAsync(new ValidationContext<object>(validatingObject));
                errors.AddRange(result.Errors.Select(e => e.ErrorMessage));
            }
            if (errors.Count > 0)
            {
                throw new AbpValidationException(errors);
            }
        }
    }

    public class AbpFluentValidationModule : AbpModule
    {
        public override void PreConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddConventionalRegistrar(new FluentValidationConventionalRegistrar());
        }
    }
}

namespace Volo.Abp.Json.Newtonsoft
{
    /// <summary>
    /// This module is empty in the stub; ABP's module makes Newtonsoft.Json the JSON serializer.
    /// </summary>
    public class AbpJsonNewtonsoftModule : AbpModule
    {
    }
}
