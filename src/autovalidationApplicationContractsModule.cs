/*
 * ABP module of the contracts assembly, with no dependencies or configuration of its own.
 */
using Volo.Abp.Modularity;

namespace gardenor.lims.autovalidation;

public class autovalidationApplicationContractsModule : AbpModule
{
}
