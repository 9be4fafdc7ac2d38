using gardenor.lims.autovalidation.EntityFrameworkCore;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace gardenor.lims.autovalidation;

/// <summary>The service as started: the application with its persistence, served over HTTP.</summary>
[DependsOn(
    typeof(autovalidationApplicationModule),
    typeof(autovalidationEntityFrameworkCoreModule),
    typeof(AbpAspNetCoreMvcModule)
)]
public class autovalidationHostModule : AbpModule
{
}
