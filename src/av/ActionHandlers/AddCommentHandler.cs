/*
 * Handles an add-comment event. When the argument is an AddCommentEventArgs, it logs the arguments
 * as JSON, asks the result-data service to attach the comment to the result, and logs what comes
 * back. Any other argument, null included, is ignored without logging.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace gardenor.lims.autovalidation.av.ActionHandlers
{
    public class AddCommentHandler : BaseActionHandler, IActionHandler, ITransientDependency
    {
        public async Task HandleAsync(object eventArgs)
        {
            if (eventArgs is null ||
                eventArgs is not AddCommentEventArgs)
            {
                return;
            }
            var args = (AddCommentEventArgs)eventArgs;

            this.Logger.LogInformation(this.GetType().Name + " eventArgs '" + JsonConvert.SerializeObject(eventArgs) + "'");
            var result = await this.AbpLazyServiceProvider.LazyGetRequiredService<IResultDataAppService>().AddCommentAsync(args.ResultId, args.Comment).ConfigureAwait(false);
            // A null result is logged as an empty ResultDataDto, so the log line always holds a
            // JSON object.
            this.Logger.LogInformation(this.GetType().Name + " Finished: '" + JsonConvert.SerializeObject(result ?? new ResultDataDto()) + "'");
        }
    }
}
