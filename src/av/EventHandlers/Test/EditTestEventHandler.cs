/*
 * Applies a distributed edit event to a test for a named tenant, creating the test when it does
 * not yet exist locally. HandleEventAsync sets up a logging scope, resolves the tenant by name and
 * runs the lookup and the write inside that tenant. The external test id decides the path. With no
 * matching local id, a create is built from the event alone. With a match, the stored record is
 * loaded, combined with the event through TestMapper and saved. Failures are logged as critical
 * and rethrown.
 */
using FluentValidation;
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
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace gardenor.lims.autovalidation.av.EventHandlers.Test
{
    public class EditTestEventHandler : IDistributedEventHandler<EditTestEventArgs>, IScopedDependency
    {
        private readonly ILogger<EditTestEventHandler> Logger;
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private readonly ICurrentTenant CurrentTenant;

        public EditTestEventHandler(ILogger<EditTestEventHandler> logger, IAbpLazyServiceProvider lazyServiceProvider, ICurrentTenant currentTenant)
        {
            Logger = logger;
            LazyServiceProvider = lazyServiceProvider;
            CurrentTenant = currentTenant;
        }

        /// <summary>
        /// The create or update runs in one ABP unit of work and is committed only if the method
        /// finishes without an exception.
        /// </summary>
        [UnitOfWork]
        public async Task HandleEventAsync(EditTestEventArgs eventData)
        {
            try
            {
                // Scope values tag every entry written while this event is handled, including the
                // warning and success entries below.
                using (Logger.BeginScope(GetScopeInformation(eventData.TestId.ToString(), eventData.Tenant)))
                {
                    Logger.LogDebug("EditTestEventHandler Begin, Service : {service}, Method : {method}", nameof(EditTestEventHandler), nameof(HandleEventAsync));

                    // A tenant name with no match is refused, so the work below never runs in the
                    // host context.
                    var tenant = await LazyServiceProvider.LazyGetService<ITenantStore>().FindAsync(eventData.Tenant).ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant);

                    // The tenant change covers the lookup, the read and the write, so each of them
                    // sees only the resolved tenant's data.
                    using (CurrentTenant.Change(tenant?.Id))
                    {
                        var testAppService = LazyServiceProvider.LazyGetRequiredService<ITestAppService>();

                        var testId = await testAppService.GetIdByGlabTestIdAsync(eventData.TestId).ConfigureAwait(false);
                        if (!testId.HasValue)
                        {
                            var _localizer = LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<autovalidationResource>>();

                            // The warning records that no local test matched. The event is then
                            // turned into a create instead of being dropped.
                            Logger.LogWarning("{errorCode} TestId: {testId}, Service : {service}, Method : {method}", _localizer["autovalidation:413"], eventData.TestId, nameof(EditTestEventHandler), nameof(HandleEventAsync));

                            // The create DTO comes from the event alone, since there is no stored
                            // record to start from.
                            await testAppService.CreateAsync(TestMapper.ToCreateTestDto(eventData)).ConfigureAwait(false);

                            Logger.LogInformation("Test Created Successfully, Service : {service}, Method : {method}", nameof(EditTestEventHandler), nameof(HandleEventAsync));
                        }
                        else
                        {
                            // The stored test is loaded so its current values can be handed to the
                            // mapper together with the event.
                            var resultDto = await testAppService.GetAsync(testId.Value).ConfigureAwait(false);

                            // The inner call turns the stored record into an update DTO. The outer
                            // call takes the event together with that DTO to build what
                            // UpdateAsync receives.
                            var updateTestDto = TestMapper.ToUpdateTestDto(eventData, TestMapper.ToUpdateTestDto(resultDto));

                            await testAppService.UpdateAsync(testId.Value, updateTestDto).ConfigureAwait(false);

                            Logger.LogInformation("Test Edit Successfully, Service : {service}, Method : {method}", nameof(EditTestEventHandler), nameof(HandleEventAsync));
                        }
                    }
                }

                // This entry is written after the logging scope has closed, so it carries none of
                // the scope keys. It appears only when the create or update succeeded.
                Logger.LogDebug("EditTestEventHandler End, Service : {service}, Method : {method}", nameof(EditTestEventHandler), nameof(HandleEventAsync));
            }
            catch (Exception error)
            {
                Logger.LogCritical(error, "This Error {error} was Detected In Service : {service}, Method : {method}", error.Message, nameof(EditTestEventHandler), nameof(HandleEventAsync));
                // Rethrowing keeps the unit of work from committing and reports the failure to the
                // event bus.
                throw;
            }
        }

        /// <summary>
        /// Builds the scope values for one event. A fresh correlation id ties together all entries
        /// written while handling it.
        /// </summary>
        public virtual Dictionary<string, string> GetScopeInformation(string testId, string tenantName) => new Dictionary<string, string>()
        {
            { "HandlerName", nameof(EditTestEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "TenantName", tenantName },
            { "TestId", testId }
        };
    }
}
