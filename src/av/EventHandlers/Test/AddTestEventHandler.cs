/*
 * Creates a test when an AddTestEventArgs distributed event arrives. Inside a logging scope tagged
 * with the test id and tenant name, it resolves the tenant by name and switches the current tenant
 * to it. It then creates the test through ITestAppService from the mapped event data. The whole
 * handling runs inside a unit of work.
 */
using System.Diagnostics.CodeAnalysis;
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Test;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace gardenor.lims.autovalidation.av.EventHandlers.Test;

public class AddTestEventHandler:
    IDistributedEventHandler<AddTestEventArgs>,
    IScopedDependency
{
    private readonly ILogger<AddTestEventHandler> Logger;
    private readonly IAbpLazyServiceProvider LazyServiceProvider;

    private readonly ICurrentTenant CurrentTenant;

    public AddTestEventHandler(
        ILogger<AddTestEventHandler> logger,
        IAbpLazyServiceProvider lazyServiceProvider,
        ICurrentTenant currentTenant)
    {
        Logger = logger;
        LazyServiceProvider = lazyServiceProvider;
        CurrentTenant=currentTenant;
    }
    [UnitOfWork]
    public async Task HandleEventAsync(AddTestEventArgs eventData)
    {
        try
        {
            // Every event gets a fresh CorrelationId, so all log lines from one handling share it
            // and differ from those of other events.
            using(Logger.BeginScope(GetScopeInformation(eventData.TestId.ToString(),eventData.Tenant)))
            {
                Logger.LogDebug("AddTestEventHandler Begin, Service : {service}, Method : {method}", nameof(AddTestEventHandler), nameof(HandleEventAsync));

                // The tenant is looked up by name; when none is found, the event is refused and
                // nothing is created without a tenant.
                var tenant = await LazyServiceProvider.LazyGetService<Volo.Abp.MultiTenancy.ITenantStore>().FindAsync(eventData.Tenant).ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant);

                // The tenant is never null here because of the throw above. Disposing the Change
                // scope restores the previous tenant before the End log.
                using (CurrentTenant.Change(tenant?.Id))
                {
                    // CreateAsync runs under the switched tenant, so the new test is stored for
                    // that tenant.
                    await LazyServiceProvider.LazyGetRequiredService<ITestAppService>().CreateAsync(TestMapper.ToCreateTestDto(eventData)).ConfigureAwait(false);

                    Logger.LogInformation("Test Added Successfully, Service : {service}, Method : {method}", nameof(AddTestEventHandler), nameof(HandleEventAsync));
                }

                Logger.LogDebug("AddTestEventHandler End, Service : {service}, Method : {method}", nameof(AddTestEventHandler), nameof(HandleEventAsync));
            }
        }
        catch (System.Exception ex)
        {

            // Errors are logged as critical and passed on, so the event bus sees the failure and
            // the unit of work is rolled back.
            Logger.LogCritical(ex, "This Error {error} was Detected In Service : {service}, Method : {method}", ex.Message, nameof(AddTestEventHandler), nameof(HandleEventAsync));
            throw;
        }
    }

    /// <summary>
    /// This method is virtual, so a subclass can change the scope keys. A null tenant name becomes
    /// a null value in the dictionary.
    /// </summary>
    public virtual Dictionary<string, string> GetScopeInformation(string testId,string tenantName)
    {
        Dictionary<string, string> keyValuePairs = new Dictionary<string, string>
        {
            { "HandlerName", nameof(AddTestEventHandler) },
            { "CorrelationId", Guid.NewGuid().ToString() },
            { "TenantName", tenantName },
            { "TestId", testId }
        };
        return keyValuePairs;
    }
}
