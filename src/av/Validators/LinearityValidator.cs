/*
 * Stops a result whose numeric value falls outside the linearity range set for its test on its
 * instrument. A missing test-instrument setup also stops it. A setup without both bounds skips the
 * range check and passes the request on.
 */
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.av.Validators
{
    public class LinearityValidator : AbstractHandler
    {
        private readonly ILogger<LinearityValidator> Logger;

        private readonly IInstrumentAppService InstrumentAppService;

        public LinearityValidator(
            IResultDataAppService resultDataAppService,
            IInstrumentAppService instumentAppService,
            ILogger<LinearityValidator> logger
            ) : base(resultDataAppService)
        {
            Logger = logger;

            InstrumentAppService = instumentAppService;
        }

        public override async Task<bool> HandleAsync(ResultDataDto request)
        {
            Logger.LogInformation(GetType().Name + " Request: '" + JsonConvert.SerializeObject(request ?? new ResultDataDto()) + "'");

            if (request == null)
            {
                return false;
            }

            var testInstrumentDto = await InstrumentAppService.GetTestInstrumentByGlabTestIdAndGlabInstrumentIdAsync(request.InstrumentId, request.TestId).ConfigureAwait(false);
            if (testInstrumentDto == null)
            {
                Logger.LogInformation(GetType().Name + " Result: false");

                Logger.LogInformation($"{GetType().Name} TestInstrumentDto: Null for InstrumentId: {request.InstrumentId} TestId: {request.TestId}");

                await FailAsync(request).ConfigureAwait(false);

                return false;
            }

            Logger.LogInformation(GetType().Name + " TestInstrumentDto: '" + JsonConvert.SerializeObject(testInstrumentDto) + "'");

            // The range applies only when both bounds are set. With just one of them, the value is
            // not checked at all.
            if (testInstrumentDto.LinearityMin.HasValue && testInstrumentDto.LinearityMax.HasValue)
            {
                // The bounds are exclusive, and a non-numeric result fails. With min 0 and max
                // 100, 50 passes, while 0, 100 and text such as "<5" are stopped.
                if (!float.TryParse(request.Result, out float resultNum) || (resultNum <= testInstrumentDto.LinearityMin.Value || resultNum >= testInstrumentDto.LinearityMax.Value))
                {
                    Logger.LogInformation(GetType().Name + " Result: false");

                    await FailAsync(request).ConfigureAwait(false);

                    return false;
                }
            }
            
            Logger.LogInformation(GetType().Name + " Result: true");

            // Reached both when the value is inside the range and when no range is configured.
            return await base.HandleAsync(request).ConfigureAwait(false);
        }
    }
}
