/*
 * Handles a distributed delete-instrument event by removing the matching local instrument inside
 * the event's tenant. The handler opens a logging scope with a fresh correlation id. It then
 * resolves the event's tenant name through the tenant store and maps the event's instrument id to
 * a local Guid through the instrument app service. Finally it deletes that record. An instrument
 * with no local match only produces a warning and a normal return, while any exception is logged
 * as critical and rethrown.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Instrument;

using gardenor.lims.autovalidation.Localization;

using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.EventBus;


namespace gardenor.lims.autovalidation.EventHandlers.Instrument
{
    [SuppressMessage("AsyncUsage", "AsyncFixer02:Long-running or blocking operations inside an async method", Justification = "ignore")]
    public class DeleteInstrumentEventHandler : IDistributedEventHandler<DeleteInstrumentEventArgs>, IScopedDependency
    {
        private readonly ILogger<DeleteInstrumentEventHandler> Logger;
        /// <summary>
        /// Services are pulled from this provider only when a step needs them, so the localizer is
        /// resolved only on the not-found path.
        /// </summary>
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private readonly ICurrentTenant CurrentTenant;
        public DeleteInstrumentEventHandler(
            ILogger<DeleteInstrumentEventHandler> logger,
            IAbpLazyServiceProvider lazyServiceProvider,
            ICurrentTenant currentTenant)
        {
            Logger = logger;
            LazyServiceProvider = lazyServiceProvider;
            CurrentTenant = currentTenant;
        }

        /// <summary>
        /// Every exception is logged as critical below and passed on, so a failed delete does not
        /// count as handled.
        /// </summary>
        [UnitOfWork]
        public async Task HandleEventAsync(DeleteInstrumentEventArgs eventData)
        {
            try
            {
                // Log entries written inside this block carry the handler name, a new correlation
                // id, the tenant name and the instrument id, as long as the logging provider
                // supports scopes.
                using (Logger.BeginScope(GetScopeInformation(eventData.InstrumentId.ToString(),eventData.Tenant)))
                {
                    Logger.LogDebug("DeleteInstrumentEventHandler Begin, Service : {service}, Method : {method}", nameof(DeleteInstrumentEventArgs), nameof(HandleEventAsync));

                    // A tenant name the store does not know is refused, so the lookup, delete and
                    // logs below never run outside the event's tenant.
                    using (CurrentTenant.Change(
                       (await LazyServiceProvider.LazyGetService<ITenantStore>()
                          .FindAsync(eventData.Tenant).ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant)).Id))
                    {
                        // Resolved after the tenant switch, so its calls below run under the
                        // event's tenant.
                        IInstrumentAppService InstrumentAppService = LazyServiceProvider.LazyGetRequiredService<IInstrumentAppService>();

                        // Translates the event's external instrument id into the local entity id;
                        // null means no local instrument is linked to it.
                        Guid? instrumentId = await InstrumentAppService.GetIdByGlabInstrumentIdAsync(eventData.InstrumentId)
                                                                            .ConfigureAwait(false);
                        // Returning normally rather than throwing ends the event without an error
                        // when there is nothing to delete. The End debug entry below is skipped on
                        // this path.
                        if (instrumentId == null)
                        {
                            var localizer = LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<autovalidationResource>>();

                            Logger.LogWarning("{errorCode} instrumentId: {instrumentId}, Service : {service}, Method : {method}",
                                localizer["autovalidation:412"], eventData.InstrumentId, nameof(DeleteInstrumentEventArgs), nameof(HandleEventAsync));

                            return;
                        }

                        // Deletes by the local id found above, still inside the tenant scope and
                        // the method's unit of work.
                        await InstrumentAppService.DeleteAsync(instrumentId.Value)
                                                        .ConfigureAwait(false);


                        Logger.LogInformation("Instrument Deleted Successfully, Service : {service}, Method : {method}", nameof(DeleteInstrumentEventArgs), nameof(HandleEventAsync));
                    }

                    // Written after the tenant scope is disposed, so it runs under whichever
                    // tenant was current before the event.
                    Logger.LogDebug("DeleteInstrumentEventHandler End, Service : {service}, Method : {method}", nameof(DeleteInstrumentEventHandler), nameof(HandleEventAsync));
                }
            }
            catch (Exception ex)
            {
                Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, nameof(DeleteInstrumentEventArgs), nameof(HandleEventAsync));
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public virtual Dictionary<string, string> GetScopeInformation(string instrumentId, string tenantName)
        {
            // A new Guid on each call gives every handled event its own correlation id. Being
            // virtual, the scope contents can be changed by a subclass.
            return new Dictionary<string, string> {
            { "HandlerName", "DeleteInstrumentEventHandler" },
            { "CorrelationId", Guid.NewGuid().ToString() } ,
            {"TenantName",tenantName},
            {"InstrumentId",instrumentId}};
        }

    }
}
