/*
 * Inserts or updates a result record from a result event, under the tenant named in the event. A
 * null event is ignored. The handler logs the event as JSON and resolves the tenant by name, where
 * an unknown name throws. It then looks up the stored record id for the event's result id. When a
 * record exists, it is loaded, the event's values are written over it and it is updated; otherwise
 * a new record is created from the event alone. Failures are logged as critical and rethrown.
 */
using gardenor.lims.autovalidation.av.EventArgs;
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace gardenor.lims.autovalidation.EventHandlers.ResultData
{
    /// <summary>
    /// Deriving from ApplicationService supplies the Logger, LazyServiceProvider and CurrentTenant
    /// used below, so the handler declares no fields of its own.
    /// </summary>
    public class ResultDataEventHandler :
        ApplicationService,
        IDistributedEventHandler<ResultDataEventArgs>,
        IScopedDependency
    {
        public async Task HandleEventAsync(ResultDataEventArgs eventData)
        {
            if (eventData == null)
            {
                return;
            }

            try
            {
                // The correlation id here is the event's own EventId, so log lines from repeated
                // deliveries of one event share an id.
                using (Logger.BeginScope(new Dictionary<string, object>
                {
                    ["CorrelationId"] = eventData.EventId 
                }))
                {
                    Logger.LogInformation("ResultDataEventHandler Result received: " + JsonConvert.SerializeObject(eventData));

                    var resultDataAppService = LazyServiceProvider.LazyGetRequiredService<IResultDataAppService>();
                    var tenant = await LazyServiceProvider.LazyGetService<ITenantStore>().FindAsync(eventData.Tenant)
                        .ConfigureAwait(false) ?? throw new EntityNotFoundException(typeof(TenantConfiguration), eventData.Tenant);

                    // Both the tenant id and the tenant name are set, while the other handlers
                    // here pass only the id.
                    using (CurrentTenant.Change(tenant?.Id, tenant?.Name))
                    {
                        // A null id means no record is stored for this result id yet, which
                        // selects the create branch below.
                        Guid? resultUUId = await resultDataAppService.GetIdByResultIdAsync(eventData.ResultId).ConfigureAwait(false);

                        ResultDataDto resultDataDto;
                        if (resultUUId != null)
                        {
                            CreateUpdateResultDataDto createUpdateResultDataDto = 
                                ResultDataMapper.ResultDataToCreateUpdateResultDataDto(
                                    await resultDataAppService
                                            .GetAsync(resultUUId.Value)
                                                .ConfigureAwait(false)
                                                );

                            // The reset happens before the event values are written in, so any
                            // value the mapper writes for Comment or AVStatusId still replaces the
                            // reset.
                            if (eventData.TestStatusId == 7) //AQGJ5
                            {
                                createUpdateResultDataDto.Comment = string.Empty;
                                createUpdateResultDataDto.AVStatusId = (byte)0; //To avoid any change that affect this scenario 
                            }

                            // The return value is discarded, and the update sends
                            // createUpdateResultDataDto, so the event's values reach the update
                            // only through changes made to that object.
                            ResultDataMapper.ResultDataEventArgsToCreateUpdateResultDataDto(eventData, createUpdateResultDataDto);

                            resultDataDto = await resultDataAppService.UpdateAsync(resultUUId.Value, createUpdateResultDataDto)
                                                            .ConfigureAwait(false);
                        }
                        else
                        {
                            resultDataDto = await resultDataAppService.CreateAsync(ResultDataMapper.ResultDataEventArgsToCreateUpdateResultDataDto(eventData))
                                .ConfigureAwait(false);
                        }

                        // A null result is logged as an empty DTO, so the log line is always
                        // written.
                        Logger.LogInformation("ResultDataEventHandler Finished: '" + JsonConvert.SerializeObject(resultDataDto ?? new ResultDataDto()) + "'");
                    }
                }
            }
            catch (Exception ex)
            {
                // The method name is the whole log message; the exception object carries the
                // detail.
                Logger.LogCritical(ex, nameof(HandleEventAsync));
                throw;
            }
        }
    }
}
