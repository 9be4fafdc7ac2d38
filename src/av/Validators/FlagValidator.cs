/*
 * Stops a result when no test-instrument setup exists for it, or when the instrument reports the
 * flag text that the setup marks for checking. Otherwise the request moves to the next link of the
 * chain.
 */
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.av.Validators
{
    public class FlagValidator : AbstractHandler
    {
        private readonly ILogger<FlagValidator> Logger;

        private readonly IInstrumentAppService InstrumentAppService;

        public FlagValidator(
            IResultDataAppService resultDataAppService,
            IInstrumentAppService instrumentAppService,
            ILogger<FlagValidator> logger
            ) : base(resultDataAppService)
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

            var testInstrumentDto = await InstrumentAppService.GetTestInstrumentByGlabTestIdAndGlabInstrumentIdAsync(request.InstrumentId, request.TestId).ConfigureAwait(false);
            // The match is an ordinal, case-sensitive substring test on the whole FlagsCheck text.
            // With FlagsCheck "H", instrument flags "LH" fail and "L" pass. A blank FlagsCheck or
            // blank instrument flags let the result through.
            if (testInstrumentDto == null || (!string.IsNullOrWhiteSpace(testInstrumentDto.FlagsCheck) && !string.IsNullOrWhiteSpace(request.InstrumentFlags) && request.InstrumentFlags.Contains(testInstrumentDto.FlagsCheck)))
            {
                Logger.LogInformation(GetType().Name + " Result: false");

                Logger.LogInformation(GetType().Name + " TestInstrumentDto: '" + JsonConvert.SerializeObject(testInstrumentDto ?? new TestInstrumentDto()) + "'");

                await FailAsync(request).ConfigureAwait(false);

                return false;
            }

            Logger.LogInformation(GetType().Name + " Result: true");

            return await base.HandleAsync(request).ConfigureAwait(false);
        }
    }
}
