/*
 * Chain-of-responsibility contract: SetNext links a following handler, and HandleAsync judges a
 * result as passing or failing.
 */
using gardenor.lims.autovalidation.ResultData;
using Volo.Abp.DependencyInjection;
using System.Threading.Tasks;

namespace gardenor.lims.autovalidation.av.Validators
{
    public interface IHandler : ITransientDependency
    {
        IHandler SetNext(IHandler handler);

        Task<bool> HandleAsync(ResultDataDto request);
    }
}
