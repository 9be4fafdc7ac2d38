/*
 * Handles a stop-visit event. When the argument is a StopVisitEventArgs, it logs the arguments,
 * calls the shared StopAsync for a whole visit with the event's comment, and logs the list of
 * results that comes back. Any other argument, null included, is ignored.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace gardenor.lims.autovalidation.av.ActionHandlers
{
    public class StopVisitHandler : BaseActionHandler, IActionHandler, ITransientDependency
    {
        public async Task HandleAsync(object eventArgs)
        {
            if (eventArgs is null ||
                eventArgs is not StopVisitEventArgs)
            {
                return;
            }
            var args = (StopVisitEventArgs)eventArgs;

            this.Logger.LogInformation(this.GetType().Name + " eventArgs '" + JsonConvert.SerializeObject(eventArgs) + "'");
            // Named arguments select the visitId parameter of StopAsync; the stop-result and
            // stop-sample handlers call it with resultId or sampleId.
            var result = await this.AbpLazyServiceProvider.LazyGetRequiredService<IResultDataAppService>()
            .StopAsync(comment: args.Comment, visitId: args.VisitId).ConfigureAwait(false);
            // A null result list is logged as an empty list, giving "[]".
            this.Logger.LogInformation(this.GetType().Name + " Finished: '" + JsonConvert.SerializeObject(result ?? new List<ResultDataDto>()) + "'");
        }
    }
}
