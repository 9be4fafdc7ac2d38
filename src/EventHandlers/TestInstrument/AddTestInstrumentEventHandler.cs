/*
 * Adds a test-to-instrument link when an add event arrives, under the tenant named in the event.
 * The event is mapped to a TestInstrumentDto, and the instrument it names is loaded. If the
 * instrument has a link list that does not already hold an equal entry, the new link is appended
 * and the whole list is sent back as update DTOs. A mapping that gives null, a missing instrument
 * or a missing list leaves everything unchanged.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace gardenor.lims.autovalidation.EventHandlers.TestInstrument
{
    public class AddTestInstrumentEventHandler :
        ApplicationService,
        IDistributedEventHandler<AddTestInstrumentEventArgs>,
        IScopedDependency
    {
        public AddTestInstrumentEventHandler()
        {
        }

        public async Task HandleEventAsync(AddTestInstrumentEventArgs eventData)
        {
            Logger.LogInformation("AddTestInstrumentEventHandler Begin");

            try
            {
                var instrumentAppService = LazyServiceProvider.LazyGetRequiredService<IInstrumentAppService>();

                var tenant = await LazyServiceProvider
                    .LazyGetService<ITenantStore>()
                    .FindAsync(eventData.Tenant)
                    .ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant);

                // A tenant name the store does not know is refused, so the work never runs with no
                // tenant set.
                using (CurrentTenant.Change(tenant?.Id))
                {
                    var testInstrument = ObjectMapper.Map<AddTestInstrumentEventArgs, TestInstrumentDto>(eventData);

                    // The early return also skips the closing "End" log line after the try block.
                    if (testInstrument == null)
                    {
                        Logger.LogWarning($"testInstrument.TestId: {eventData.TestId} or testInstrument.InstrumentId: {eventData.InstrumentId} not found");
                        return;
                    }

                    var instrument = await instrumentAppService
                    .GetAsync(testInstrument.InstrumentId)
                    .ConfigureAwait(false);

                    // A null instrument or null list makes the condition below false, so nothing
                    // is written and no warning is logged.
                    var testInstruments = instrument?.TestInstrument;

                    // Duplicates are detected with the DTO's Equals, so a second delivery of an
                    // event whose mapped DTO equals a stored entry changes nothing.
                    if (testInstruments != null && !testInstruments.Any(x => x.Equals(testInstrument)))
                    {
                        testInstruments.Add(testInstrument);

                        // The whole list is sent, not only the new link, so every existing link is
                        // passed back along with the added one.
                        await instrumentAppService
                            .AddOrUpdateTestInstrumentAsync(testInstrument.InstrumentId,
                               ObjectMapper.Map<List<TestInstrumentDto>, List<UpdateTestInstrumentDto>>(testInstruments)
                               )
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so the "End" line below is written only on success.
                Logger.LogCritical(ex, nameof(AddTestInstrumentEventHandler));
                throw;
            }

            Logger.LogInformation("AddTestInstrumentEventHandler End");
        }
    }
}
