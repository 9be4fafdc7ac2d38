/*
 * Handles a stop-result event. When the argument is a StopResultEventArgs, it logs the arguments,
 * calls the shared StopAsync for one result with the event's comment, and logs the list of results
 * that comes back. Any other argument, null included, is ignored.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.av.ActionHandlers
{
    public class StopResultHandler : BaseActionHandler, IActionHandler, ITransientDependency
    {
        public async Task HandleAsync(object eventArgs)
        {
            if (eventArgs is null ||
                eventArgs is not StopResultEventArgs)
            {
                return;
            }
            var args = (StopResultEventArgs)eventArgs;

            this.Logger.LogInformation(this.GetType().Name + " eventArgs '" + JsonConvert.SerializeObject(eventArgs) + "'");
            // Named arguments select the resultId parameter of StopAsync; the stop-sample and
            // stop-visit handlers call the same method with sampleId or visitId.
            var result = await this.AbpLazyServiceProvider.LazyGetRequiredService<IResultDataAppService>()
            .StopAsync(comment: args.Comment, resultId: args.ResultId).ConfigureAwait(false);
            // StopAsync returns a collection, so a null result is logged as an empty list, giving
            // "[]".
            this.Logger.LogInformation(this.GetType().Name + " Finished: '" + JsonConvert.SerializeObject(result ?? new List<ResultDataDto>()) + "'");
        }
    }
}
