/*
 * ABP module of the domain layer; its only setup adds the Microsoft localization services to the
 * container.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace gardenor.lims.autovalidation;

public class autovalidationDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddLocalization();
    }
}
