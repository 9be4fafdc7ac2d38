/*
 * Base for a chain of result validators in which each link checks a ResultDataDto and either stops
 * the result or passes it on. SetNext links handlers together. HandleAsync forwards the request
 * along the links and returns true once the last one passes. FailAsync stops the result through
 * the result-data service and announces the stop on the distributed event bus.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.ResultData;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace gardenor.lims.autovalidation.av.Validators
{
    public abstract class AbstractHandler : IHandler, ITransientDependency, IDisposable
    {
        private IHandler _nextHandler;

        internal readonly IResultDataAppService ResultDataAppService;

        public IDistributedEventBus DistributedEventBus { get; set; }
        public ICurrentTenant CurrentTenant { get; set; }

        public AbstractHandler(IResultDataAppService resultDataAppService)
        {
            ResultDataAppService = resultDataAppService;
        }

        /// <summary>
        /// Returns the handler it was given, not this one, so links can be set in a row:
        /// a.SetNext(b).SetNext(c) builds a → b → c.
        /// </summary>
        public IHandler SetNext(IHandler handler)
        {
            this._nextHandler = handler;

            return handler;
        }

        /// <summary>
        /// Subclasses call this after their own check passes. With no next link, the chain ends
        /// with true.
        /// </summary>
        public virtual async Task<bool> HandleAsync(ResultDataDto request) => _nextHandler == null ? true : await _nextHandler.HandleAsync(request).ConfigureAwait(false);

        public virtual async Task<bool> FailAsync(ResultDataDto request)
        {
            if (request == null)
            {
                return false;
            }

            var resultDataDtos = await ResultDataAppService.StopAsync(request.Comment, null, null, request.ResultId).ConfigureAwait(false);

            if (resultDataDtos == null || resultDataDtos.Count == 0)
            {
                return false;
            }

            // The event is published only when the unit of work completes. It carries the comment
            // of the first stopped record. DistributedEventBus and CurrentTenant must be assigned
            // before this runs.
            await DistributedEventBus.PublishAsync(new StopResultEventArgs()
            {
                ResultId = request.ResultId,
                Tenant = CurrentTenant.Name,
                Comment = resultDataDtos.FirstOrDefault().Comment
            }, onUnitOfWorkComplete: true).ConfigureAwait(false);

            return true;
        }

        public void Dispose()
        {
            _nextHandler = null;
        }
    }
}
