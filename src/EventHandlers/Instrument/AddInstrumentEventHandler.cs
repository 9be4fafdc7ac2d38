/*
 * Creates an instrument when an add-instrument event arrives, under the tenant named in the event.
 * The handler opens a logging scope, resolves the tenant by name through the tenant store,
 * switches the current tenant to it, and then calls the instrument application service with a DTO
 * mapped from the event. An unknown tenant name throws before any instrument is created. Any
 * exception is logged as critical and rethrown, so the failure still reaches the caller.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Instrument;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace gardenor.lims.autovalidation.EventHandlers.Instrument
{
    public class AddInstrumentEventHandler :
        IDistributedEventHandler<AddInstrumentEventArgs>,
        IScopedDependency
    {
        private readonly ILogger<AddInstrumentEventHandler> Logger;
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private readonly ICurrentTenant CurrentTenant;

        public AddInstrumentEventHandler(
            ILogger<AddInstrumentEventHandler> logger,
            IAbpLazyServiceProvider lazyServiceProvider,
            ICurrentTenant currentTenant)
        {
            Logger = logger;
            LazyServiceProvider = lazyServiceProvider;
            CurrentTenant = currentTenant;
        }
        /// <summary>
        /// ABP wraps the handler in a unit of work, so the instrument creation is saved when the
        /// method completes and is not saved if it throws.
        /// </summary>
        [UnitOfWork]
        public async Task HandleEventAsync(AddInstrumentEventArgs eventData)
        {
            try
            {
                // Each log line written inside this block carries the handler name, the tenant
                // name, the instrument id and a correlation id that is made fresh here rather than
                // taken from the event.
                using (Logger.BeginScope(GetScopeInformation(eventData.InstrumentId.ToString(), eventData.Tenant)))
                {
                    const string CallerName = $"{nameof(AddInstrumentEventHandler)}";
                    const string MethodName = $"{nameof(HandleEventAsync)}";

                    Logger.LogDebug("AddInstrumentEventHandler Begin, Service : {service}, Method : {method}", CallerName, MethodName);

                    // The lookup is by the tenant name carried in the event; a name the store does
                    // not know gives null, which becomes an EntityNotFoundException, so tenant is
                    // never null below.
                    var tenant = await LazyServiceProvider
                            .LazyGetService<ITenantStore>()
                            .FindAsync(eventData.Tenant)
                            .ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant);

                    using (CurrentTenant.Change(tenant?.Id))
                    {
                        await LazyServiceProvider
                            .LazyGetRequiredService<IInstrumentAppService>()
                                .CreateAsync(InstrumentMapper.ToCreateInstrumentDto(eventData)).ConfigureAwait(false);

                        Logger.LogInformation("Instrument Added Successfully, Service : {service}, Method : {method}", CallerName, MethodName);
                    }

                    Logger.LogDebug("AddInstrumentEventHandler End, Service : {service}, Method : {method}", CallerName, MethodName);
                }
            }
            catch (Exception ex)
            {
                Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, $"{nameof(AddInstrumentEventHandler)}", $"{nameof(HandleEventAsync)}");
                // A bare throw keeps the original stack trace after the critical log entry.
                throw;
            }
        }
        /// <summary>
        /// Each call makes a new GUID, so two calls for the same instrument give different
        /// correlation ids; being virtual, the scope entries can be changed by overriding.
        /// </summary>
        public virtual Dictionary<string, string> GetScopeInformation(string instrumentId, string tenantName)
        {
            return new Dictionary<string, string>
            {
                ["HandlerName"] = "AddInstrumentEventHandler",
                ["CorrelationId"] = Guid.NewGuid().ToString(),
                ["TenantName"] = tenantName,
                ["InstrumentId"] = instrumentId
            };
        }
    }
}
