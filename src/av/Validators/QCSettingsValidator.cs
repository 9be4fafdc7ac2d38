/*
 * Stops a result when QC is active for its test on its instrument and the request's QC status is
 * anything other than acceptable. Unlike the other validators, a missing test-instrument setup
 * does not stop the result, and the request is passed on.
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
    // validate if ind-inst-test has QC Settings if QC Status = QC Acceptable
    public class QCSettingsValidator : AbstractHandler
    {
        private readonly ILogger<QCSettingsValidator> Logger;

        private readonly IInstrumentAppService InstrumentAppService;

        public QCSettingsValidator(
            IResultDataAppService resultDataAppService,
            IInstrumentAppService instrumentAppService,
            ILogger<QCSettingsValidator> logger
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
            if (testInstrumentDto != null)
            {
                // The rule applies only when QCActive is explicitly true. For example, QCActive
                // true with a non-acceptable status fails, while QCActive null or false with the
                // same status passes.
                if (testInstrumentDto.QCActive != null && testInstrumentDto.QCActive.Value && request.QCStatusId != (int)QCStatus.Acceptable)
                {
                    Logger.LogInformation(GetType().Name + " Result: false");

                    Logger.LogInformation(GetType().Name + " TestInstrumentDto: '" + JsonConvert.SerializeObject(testInstrumentDto ?? new TestInstrumentDto()) + "'");

                    await FailAsync(request).ConfigureAwait(false);

                    return false;
                }
            }

            Logger.LogInformation(GetType().Name + " Result: true");

            // The next link decides the final outcome, and when this is the last link the chain
            // ends with true.
            return await base.HandleAsync(request).ConfigureAwait(false);
        }
    }
}
