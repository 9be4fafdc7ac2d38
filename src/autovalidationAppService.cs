/*
 * Base for application services that sets localization to this module's resource and object
 * mapping to this module's context.
 */
using gardenor.lims.autovalidation.Localization;
using Volo.Abp.Application.Services;

namespace gardenor.lims.autovalidation;

/* Inherit your application services from this class.
 */
public abstract class autovalidationAppService : ApplicationService
{
    protected autovalidationAppService()
    {
        LocalizationResource = typeof(autovalidationResource);
        ObjectMapperContext = typeof(autovalidationApplicationModule);
    }
}
