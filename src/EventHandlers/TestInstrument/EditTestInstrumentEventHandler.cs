/*
 * Sets a test-to-instrument link's active flag from an edit event, and adds the link when it is
 * not stored. The tenant named in the event is resolved first, and an unknown name throws. The
 * event is then mapped to a TestInstrumentDto and the instrument's link list is loaded. The list
 * is either extended with the new link or has matching entries' IsActive overwritten. In both
 * cases the full list is sent back through AddOrUpdateTestInstrumentAsync. A mapping that gives
 * null stops the handler with a warning.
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
    public class EditTestInstrumentEventHandler :
        ApplicationService,
        IDistributedEventHandler<EditTestInstrumentEventArgs>,
        IScopedDependency
    {
        public EditTestInstrumentEventHandler()
        {
        }

        public async Task HandleEventAsync(EditTestInstrumentEventArgs eventData)
        {
            Logger.LogInformation("EditTestInstrumentEventArgs Begin");

            try
            {
                var instrumentAppService = LazyServiceProvider.LazyGetRequiredService<IInstrumentAppService>();

                var tenant = await LazyServiceProvider
                    .LazyGetService<ITenantStore>()
                    .FindAsync(eventData.Tenant)
                    .ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant);

                using (CurrentTenant.Change(tenant?.Id))
                {
                    var testInstrument = ObjectMapper.Map<EditTestInstrumentEventArgs, TestInstrumentDto>(eventData);

                    if (testInstrument == null)
                    {
                        Logger.LogWarning($"testInstrument.TestId: {eventData.TestId} or testInstrument.InstrumentId: {eventData.InstrumentId} not found");
                        return;
                    }

                    var instrument = await instrumentAppService
                    .GetAsync(testInstrument.InstrumentId)
                    .ConfigureAwait(false);

                    // A null instrument gives a null list, which the branch below replaces with a
                    // new list holding only this link, and that one-item list is what gets sent.
                    var testInstruments = instrument?.TestInstrument;

                    // Absence is judged with Equals, but the update in the else branch matches
                    // entries by TestId and InstrumentId only.
                    if (testInstruments == null || !testInstruments.Any(x => x.Equals(testInstrument)))
                    {
                        Logger.LogWarning($"TestInstrument with testInstrument.TestId: {testInstrument.TestId} and testInstrument.InstrumentId: {testInstrument.InstrumentId} not exists");
                        // The warning is logged even though the handler goes on to add the link
                        // rather than stop.
                        testInstruments ??= new List<TestInstrumentDto>();
                        testInstruments.Add(testInstrument);
                    }
                    else
                    {
                        // Entries are changed in place and collected into a new list. For example,
                        // with stored links (T1, I1, active) and (T2, I1, active) and an event for
                        // T2 on I1 with IsActive false, T2 becomes inactive and T1 keeps its flag.
                        testInstruments = testInstruments
                            .Select(x =>
                            {
                                x.IsActive = x.TestId == testInstrument.TestId && 
                                             x.InstrumentId == testInstrument.InstrumentId ? 
                                             testInstrument.IsActive : x.IsActive;
                                return x;
                            })
                            .ToList();
                    }

                    // Both branches reach this call, so the stored list is replaced by the full
                    // list built above.
                    await instrumentAppService
                    .AddOrUpdateTestInstrumentAsync(testInstrument.InstrumentId, 
                       ObjectMapper.Map<List<TestInstrumentDto>, List<UpdateTestInstrumentDto>>(testInstruments))
                    .ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so the "End" line below is written only on success.
                Logger.LogCritical(ex, nameof(EditTestInstrumentEventHandler));
                throw;
            }

            Logger.LogInformation("EditTestInstrumentEventArgs End");
        }
    }
}
