/*
 * Keeps the local copy of an instrument in step with a distributed edit event. It creates the
 * instrument when no local record exists and updates it otherwise. Work runs inside a logging
 * scope with a fresh correlation id and inside the tenant named by the event, which is resolved
 * through the tenant store. The instrument app service maps the event's external instrument id to
 * a local Guid, and whether that result is null picks the create or the update branch.
 * InstrumentMapper turns the event into the create or update DTO. Exceptions are logged as
 * critical and rethrown.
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

namespace gardenor.lims.autovalidation.EventHandlers.Instrument
{
    [SuppressMessage("AsyncUsage", "AsyncFixer02:Long-running or blocking operations inside an async method", Justification = "ignore")]
    public class EditInstrumentEventHandler : IDistributedEventHandler<EditInstrumentEventArgs>, IScopedDependency
    {
        private readonly ILogger<EditInstrumentEventHandler> Logger;
        /// <summary>
        /// Services come from this provider on demand, so the localizer is only resolved when no
        /// local instrument is found.
        /// </summary>
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private readonly ICurrentTenant CurrentTenant;
        public EditInstrumentEventHandler(
            ILogger<EditInstrumentEventHandler> logger,
            IAbpLazyServiceProvider lazyServiceProvider,
            ICurrentTenant currentTenant)
        {
            Logger = logger;
            LazyServiceProvider = lazyServiceProvider;
            CurrentTenant = currentTenant;
        }

        /// <summary>
        /// Every exception is logged as critical below and passed on, so the event bus sees the
        /// failure and the unit of work is dropped.
        /// </summary>
        [UnitOfWork]
        public async Task HandleEventAsync(EditInstrumentEventArgs eventData)
        {
            try
            {
                // Log entries inside this block carry the handler label, a new correlation id, the
                // tenant name and the instrument id, when the logging provider supports scopes.
                using (Logger.BeginScope(GetScopeInformation(eventData.InstrumentId.ToString(),eventData.Tenant)))
                {
                    Logger.LogDebug("EditInstrumentEventArgs Begin, Service : {service}, Method : {method}", nameof(EditInstrumentEventArgs), nameof(HandleEventAsync));

                    // A tenant name the store does not know is refused, so nothing runs outside
                    // the event's tenant.
                    using (CurrentTenant.Change(
                       (await LazyServiceProvider.LazyGetService<ITenantStore>()
                          .FindAsync(eventData.Tenant).ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant)).Id))
                    {
                        // Resolved inside the tenant scope so the lookup, create, read and update
                        // all target the event's tenant.
                        IInstrumentAppService InstrumentAppService = LazyServiceProvider.LazyGetRequiredService<IInstrumentAppService>();

                        // A null result means no local instrument is linked to the event's
                        // external id. That result chooses the branch below.
                        Guid? instrumentId = await InstrumentAppService.GetIdByGlabInstrumentIdAsync(eventData.InstrumentId)
                                                                            .ConfigureAwait(false);
                        // A missing local record is not treated as a failure here. The edit
                        // becomes a create, so an edit for an instrument not yet known locally
                        // still results in one.
                        if (instrumentId == null)
                        {
                            var localizer = LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<autovalidationResource>>();

                            // The warning with the localized code is written before the create
                            // goes ahead, so the missing record still shows in the logs.
                            Logger.LogWarning("{errorCode} instrumentId: {instrumentId}, Service : {service}, Method : {method}",
                                localizer["autovalidation:412"], eventData.InstrumentId, nameof(EditInstrumentEventArgs), nameof(HandleEventAsync));

                            // The create DTO is built from the event data alone.
                            await InstrumentAppService.CreateAsync(InstrumentMapper.ToCreateInstrumentDto(eventData))
                                                        .ConfigureAwait(false);

                            Logger.LogInformation("Instrument Created Successfully, Service : {service}, Method : {method}", nameof(EditInstrumentEventArgs), nameof(HandleEventAsync));
                        }
                        else
                        {
                            // Loads the stored instrument first so the update starts from its
                            // current values. Those values are converted to an update DTO and
                            // passed to the mapper together with the event.
                            InstrumentDto instrumentDto = await InstrumentAppService.GetAsync(instrumentId.Value)
                                                                                            .ConfigureAwait(false);
                            UpdateInstrumentDto updateInstumentDto = InstrumentMapper.ToUpdateInstrumentDto(eventData,
                                                                                                                InstrumentMapper.ToUpdateInstrumentDto(instrumentDto));

                            // Updates the same local id that was looked up, within the handler's
                            // unit of work.
                            await InstrumentAppService.UpdateAsync(instrumentId.Value, updateInstumentDto)
                                                        .ConfigureAwait(false);

                            Logger.LogInformation("Instrument Edited Successfully, Service : {service}, Method : {method}", nameof(EditInstrumentEventArgs), nameof(HandleEventAsync));
                        }
                    }

                    // Reached after either branch completes; an exception skips it and goes to the
                    // catch.
                    Logger.LogDebug("EditInstrumentEventArgs End, Service : {service}, Method : {method}", nameof(EditInstrumentEventArgs), nameof(HandleEventAsync));
                }
            }
            catch (Exception ex)
            {
                Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, nameof(EditInstrumentEventArgs), nameof(HandleEventAsync));
                // Rethrowing with a bare throw keeps the original stack trace and lets the failure
                // reach the event bus.
                throw;
            }
        }
        public virtual Dictionary<string, string> GetScopeInformation(string instrumentId, string tenantName)
        {
            // A fresh Guid per call means each handled event gets its own correlation id. The
            // method is virtual so a subclass can change these scope values.
            return new Dictionary<string, string> {
            { "HandlerName", "EditInstrumentEventArgs" },
            { "CorrelationId", Guid.NewGuid().ToString() } ,
            {"TenantName",tenantName},
            {"InstrumentId",instrumentId}};
        }

    }
}
