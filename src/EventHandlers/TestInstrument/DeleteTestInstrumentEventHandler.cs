/*
 * Removes a test-to-instrument link when a delete event arrives, under the tenant named in the
 * event. An unknown tenant name throws. The event is mapped to a TestInstrumentDto, and the
 * instrument's current links are read. When the mapping gives null, or the link list is null or
 * holds no equal entry, a warning is logged and nothing is deleted. Otherwise the link is deleted
 * by instrument id and test id. Exceptions are logged as critical and rethrown.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace gardenor.lims.autovalidation.EventHandlers.TestInstrument
{
    public class DeleteTestInstrumentEventHandler :
        ApplicationService,
        IDistributedEventHandler<DeleteTestInstrumentEventArgs>,
        IScopedDependency
    {
        public DeleteTestInstrumentEventHandler()
        {
        }

        public async Task HandleEventAsync(DeleteTestInstrumentEventArgs eventData)
        {
            Logger.LogInformation("DeleteTestInstrumentEventArgs Begin");

            try
            {
                var instrumentAppService = LazyServiceProvider.LazyGetRequiredService<IInstrumentAppService>();

                var tenant = await LazyServiceProvider
                    .LazyGetService<ITenantStore>()
                    .FindAsync(eventData.Tenant)
                    .ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant);

                using (CurrentTenant.Change(tenant?.Id))
                {
                    var testInstrument = ObjectMapper.Map<DeleteTestInstrumentEventArgs, TestInstrumentDto>(eventData);

                    // Returning here skips the closing "End" log line as well.
                    if (testInstrument == null)
                    {
                        Logger.LogWarning($"testInstrument.TestId: {eventData.TestId} or testInstrument.InstrumentId: {eventData.InstrumentId} not found");
                        return;
                    }

                    var instrument = await instrumentAppService.GetAsync(testInstrument.InstrumentId).ConfigureAwait(false);

                    var testInstruments = instrument.TestInstrument;

                    // Presence is checked with Equals on the whole DTO before anything is deleted,
                    // so deleting a link that is not stored only logs a warning.
                    if (testInstruments == null || !testInstruments.Any(x => x.Equals(testInstrument)))
                    {
                        Logger.LogWarning($"TestInstrument with testInstrument.TestId: {testInstrument.TestId} and testInstrument.InstrumentId: {testInstrument.InstrumentId} not exists");

                        return;
                    }

                    // The deletion is keyed by instrument id and test id only; the rest of the
                    // mapped DTO is not passed.
                    await instrumentAppService
                        .DeleteTestInstrument(testInstrument.InstrumentId, testInstrument.TestId)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so the "End" line below is written only on success.
                Logger.LogCritical(ex, nameof(DeleteTestInstrumentEventHandler));
                throw;
            }

            Logger.LogInformation("DeleteTestInstrumentEventArgs End");
        }
    }
}
