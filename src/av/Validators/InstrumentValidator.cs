/*
 * Lets a result through only when its instrument is found and enabled for auto-validation.
 * Otherwise the result is stopped through FailAsync and the chain ends with false.
 */
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.av.Validators
{
    public class InstrumentValidator : AbstractHandler
    {
        private readonly ILogger<InstrumentValidator> Logger;

        private readonly IInstrumentAppService InstrumentAppService;

        public InstrumentValidator(
            IResultDataAppService resultDataAppService,
            IInstrumentAppService instrumentAppService,
            ILogger<InstrumentValidator> logger) : base(resultDataAppService)
        {
            Logger = logger;

            InstrumentAppService = instrumentAppService;
        }

        public override async Task<bool> HandleAsync(ResultDataDto request)
        {
            Logger.LogInformation(GetType().Name + " Request: '" + JsonConvert.SerializeObject(request ?? new ResultDataDto()) + "'");

            if (request == null)
            {
                return false;
            }

            var instrumentDto = await InstrumentAppService.GetByGlabInstrumentIdAsync(request.InstrumentId).ConfigureAwait(false);

            // The flag is logged before the check, so a stopped result shows its value. The value
            // is empty both when the instrument is missing and when the flag is unset.
            Logger.LogInformation($"{GetType().Name} InstrumentValidator InstrumentId {request.InstrumentId} AVActive: '{instrumentDto?.AVActive}'");

            // An unset AVActive counts as false, so only an explicit true keeps the request moving
            // down the chain.
            if (instrumentDto == null || !(instrumentDto.AVActive ?? false))
            {
                Logger.LogInformation(GetType().Name + " Result: false");

                Logger.LogInformation(GetType().Name + " CreateUpdateInstrumentDto: '" + JsonConvert.SerializeObject(instrumentDto ?? new InstrumentDto()) + "'");

                await FailAsync(request).ConfigureAwait(false);

                return false;
            }

            Logger.LogInformation(GetType().Name + " Result: true");

            // Passing hands the same request to the next validator, whose answer becomes this
            // one's.
            return await base.HandleAsync(request).ConfigureAwait(false);
        }
    }
}
