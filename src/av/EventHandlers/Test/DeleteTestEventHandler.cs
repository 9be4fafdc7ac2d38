/*
 * Handles a distributed event that removes a test record for a named tenant. HandleEventAsync
 * opens a logging scope from GetScopeInformation, resolves the tenant from the event's name and
 * switches the ambient tenant to it. Inside that tenant it maps the event's external test id to a
 * local id and deletes that record. An unknown external id ends the call with a warning rather
 * than an error, while any exception is logged as critical and rethrown so the event bus sees the
 * failure.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Localization;
using gardenor.lims.autovalidation.Test;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Transactions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace gardenor.lims.autovalidation.av.EventHandlers.Test
{
    public class DeleteTestEventHandler : IDistributedEventHandler<DeleteTestEventArgs>, IScopedDependency
    {
        private readonly ILogger<DeleteTestEventHandler> Logger;
        /// <summary>
        /// Services are fetched through this provider only when a call reaches the step that needs
        /// them, so the localizer is resolved only on the not-found path.
        /// </summary>
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private readonly ICurrentTenant CurrentTenant;

        public DeleteTestEventHandler(ILogger<DeleteTestEventHandler> logger, IAbpLazyServiceProvider lazyServiceProvider, ICurrentTenant currentTenant)
        {
            Logger = logger;
            LazyServiceProvider = lazyServiceProvider;
            CurrentTenant = currentTenant;
        }

        /// <summary>
        /// ABP runs the method in a unit of work, so the delete is committed only when the method
        /// returns without throwing.
        /// </summary>
        [UnitOfWork]
        public async Task HandleEventAsync(DeleteTestEventArgs eventData)
        {
            try
            {
                // Every log entry written inside this scope carries the handler name, a fresh
                // correlation id, the tenant name and the external test id.
                using (Logger.BeginScope(GetScopeInformation(eventData.TestId.ToString(), eventData.Tenant)))
                {
                    Logger.LogDebug("DeleteTestEventHandler Begin, Service : {service}, Method : {method}", nameof(DeleteTestEventHandler), nameof(HandleEventAsync));

                    // The event carries the tenant by name; if the store finds no match, the event
                    // is refused rather than handled in the host context.
                    var tenant = await LazyServiceProvider.LazyGetService<ITenantStore>().FindAsync(eventData.Tenant).ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant);

                    // Data access inside this block is scoped to the resolved tenant, and
                    // disposing the scope restores the previous tenant.
                    using (CurrentTenant.Change(tenant?.Id))
                    {
                        var testAppService = LazyServiceProvider.LazyGetRequiredService<ITestAppService>();

                        // Null means no local test is linked to the external id, which is the only
                        // case that returns without deleting.
                        var id = await testAppService.GetIdByGlabTestIdAsync(eventData.TestId).ConfigureAwait(false);
                        if (!id.HasValue)
                        {
                            var _localizer = LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<autovalidationResource>>();

                            // The incoming eventData.TestId is logged, as no local id was found.
                            Logger.LogWarning("{errorCode} TestId: {testId}, Service : {service}, Method : {method}", _localizer["autovalidation:413"], eventData.TestId, nameof(DeleteTestEventHandler), nameof(HandleEventAsync));

                            // Returning without an exception lets the event finish as handled
                            // rather than failed.
                            return;
                        }

                        await testAppService.DeleteAsync(id.Value).ConfigureAwait(false);

                        Logger.LogInformation("Test Deleted Successfully, Service : {service}, Method : {method}", nameof(DeleteTestEventHandler), nameof(HandleEventAsync));
                    }

                    Logger.LogDebug("DeleteTestEventHandler End, Service : {service}, Method : {method}", nameof(DeleteTestEventHandler), nameof(HandleEventAsync));
                }
            }
            catch (Exception error)
            {
                Logger.LogCritical(error, "This Error {error} was Detected In Service : {service}, Method : {method}", error.Message, nameof(DeleteTestEventHandler), nameof(HandleEventAsync));
                // Rethrowing after logging stops the unit of work from committing and reports the
                // failure to the event bus.
                throw;
            }
        }

        /// <summary>
        /// A new correlation id is made on each call, so entries from one event share it while
        /// separate deliveries, even of the same event, get different ids. The method is virtual so
        /// a subclass can change the scope keys.
        /// </summary>
        public virtual Dictionary<string, string> GetScopeInformation(string testId, string tenantName) => new Dictionary<string, string>()
        {
            { "HandlerName", nameof(DeleteTestEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "TenantName", tenantName },
            { "TestId", testId }
        };
    }
}
