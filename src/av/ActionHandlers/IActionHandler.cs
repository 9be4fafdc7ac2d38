using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.av.ActionHandlers
{
    /// <summary>Takes the event args of a rule action; each handler acts only on the type it knows.</summary>
    public interface IActionHandler
    {
        Task HandleAsync(object eventArgs);
    }

    /// <summary>Members of every action handler, set by property injection; each handler is also exposed as IActionHandler.</summary>
    [ExposeServices(typeof(IActionHandler), IncludeSelf = true)]
    public abstract class BaseActionHandler
    {
        public ILogger<BaseActionHandler> Logger { get; set; } = default!;
        public IAbpLazyServiceProvider AbpLazyServiceProvider { get; set; } = default!;
    }
}
