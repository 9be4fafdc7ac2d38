/*
 * ABP application-layer module. It declares the modules it depends on and registers AutoMapper as
 * the object mapper. It also loads the mapping profiles from this module's assembly and registers
 * Mediator with transient lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.EventBus.RabbitMq;
using Volo.Abp.FluentValidation;
using Volo.Abp.Json.Newtonsoft;
using Volo.Abp.Modularity;

namespace gardenor.lims.autovalidation;

[DependsOn(
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(AbpFluentValidationModule),
    typeof(AbpJsonNewtonsoftModule),
    typeof(autovalidationDomainModule),
    typeof(autovalidationApplicationContractsModule),
    typeof(AbpEventBusRabbitMqModule),
    typeof(shared.sharedApplicationModule)
)]
public class autovalidationApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<autovalidationApplicationModule>();
        // Passing false skips validating the configuration of the loaded profiles.
        Configure<AbpAutoMapperOptions>(options => { options.AddMaps<autovalidationApplicationModule>(false); });
        // With a transient lifetime, each resolution of the mediator and its handlers yields a new
        // instance.
        context.Services.AddMediator(options => { options.ServiceLifetime = ServiceLifetime.Transient; });
    }
}
