/*
 * Compares a result with the latest approved earlier result carried in the request and stops it
 * when the change or the time gap breaks the test's delta-check settings. HandleAsync first
 * requires both a test record and a test-instrument record for the request's ids. It then picks
 * the previous result and gives the test settings, the request and that result to Check, which
 * uses CheckValue to measure the change. Any failure calls FailAsync and returns false, and a pass
 * hands the request to the next link.
 */
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace gardenor.lims.autovalidation.av.Validators
{
    public class DeltacheckValidator : AbstractHandler
    {
        private readonly ILogger<DeltacheckValidator> Logger;

        private readonly ITestAppService TestAppService;
        private readonly IInstrumentAppService InstumentAppService;

        public DeltacheckValidator(
            IResultDataAppService resultDataAppService,
            ITestAppService testAppService,
            IInstrumentAppService instrumentAppService,
            ILogger<DeltacheckValidator> logger
        ) : base(resultDataAppService)
        {
            Logger = logger;

            TestAppService = testAppService;
            InstumentAppService = instrumentAppService;
        }

        public override async Task<bool> HandleAsync(ResultDataDto request)
        {
            Logger.LogInformation(GetType().Name + " Request: '" + JsonConvert.SerializeObject(request ?? new ResultDataDto()) + "'");

            if (request == null)
            {
                return false;
            }

            var testDto = await TestAppService.GetByGlabTestIdAsync(request.TestId).ConfigureAwait(false);
            if (testDto == null)
            {
                Logger.LogInformation(GetType().Name + " Result: false");

                Logger.LogInformation($"{GetType().Name} TestDto: Null for TestId: {request.TestId}");

                await FailAsync(request).ConfigureAwait(false);

                return false;
            }

            // Only the presence of this record matters here, and its absence stops the result just
            // as a missing test does.
            var testInstrumentDto = await InstumentAppService.GetTestInstrumentByGlabTestIdAndGlabInstrumentIdAsync(request.InstrumentId, request.TestId).ConfigureAwait(false);
            if (testInstrumentDto == null)
            {
                Logger.LogInformation(GetType().Name + " Result: false");

                Logger.LogInformation($"{GetType().Name} TestInstrumentDto: Null for InstrumentId: {request.InstrumentId} TestId: {request.TestId}");

                await FailAsync(request).ConfigureAwait(false);

                return false;
            }

            PreviousResultDto lastPrevious = null;

            if (request.PreviousResults != null && request.PreviousResults.Count > 0)
            {
                // Sorts newest first and takes the first approved entry. Non-approved entries are
                // skipped, and lastPrevious stays null when none is approved.
                lastPrevious = request.PreviousResults.OrderByDescending(x => x.ResultDate).FirstOrDefault(x => x.TestStatusId == (int)TestStatus.Approved);

                Logger.LogInformation(GetType().Name + " PreviousResultDto: '" + JsonConvert.SerializeObject(lastPrevious ?? new PreviousResultDto()) + "'");
            }

            if (!Check(testDto, request, lastPrevious))
            {
                Logger.LogInformation(GetType().Name + " Result: false");

                await FailAsync(request).ConfigureAwait(false);

                return false;
            }

            Logger.LogInformation(GetType().Name + " Result: true");

            return await base.HandleAsync(request).ConfigureAwait(false);
        }

        private bool Check(TestDto testDto, ResultDataDto data, PreviousResultDto previous)
        { 
            // When this override is false, the day count, percentage flag and delta value must all
            // be set. When it is null or true, missing settings just skip the comparison below.
            if (testDto.DeltaCheckOverrideExistance.HasValue) 
            {
                if (!testDto.DeltaCheckOverrideExistance.Value)
                {
                    if (!testDto.DeltaCheckDayCount.HasValue) return false;

                    if (!testDto.DeltaCheckIsPercentage.HasValue) return false;

                    if (!testDto.DeltaCheckValue.HasValue) return false;
                }
            }

            if (testDto.DeltaCheckOverrideHistory.HasValue)
            {
                // A false history override requires an approved previous result. Null or true lets
                // a result with no previous one pass.
                if (!testDto.DeltaCheckOverrideHistory.Value && previous == null) return false;
            }

            if (previous != null)
            {
                if (testDto.DeltaCheckDayCount.HasValue)
                {
                    if (testDto.DeltaCheckIsPercentage.HasValue)
                    {
                        if (testDto.DeltaCheckValue.HasValue)
                        {
                            // The gap is truncated to whole days. With a day count of 3, a gap of
                            // 3.9 days counts as 3 and passes, while 4.0 fails. A current result
                            // dated before the previous one gives a negative gap and passes this
                            // step.
                            if ((int)(data.ResultDate - previous.ResultDate).TotalDays > testDto.DeltaCheckDayCount.Value) return false;

                            // Both values must parse as numbers in the current culture's format. A
                            // non-numeric current or previous result fails the check.
                            if (!float.TryParse(data.Result, out float currentVal)) return false;

                            if (!float.TryParse(previous.Result, out float previousVal)) return false; 
                            
                            if (!CheckValue(testDto.DeltaCheckValue.Value, testDto.DeltaCheckIsPercentage.Value, currentVal, previousVal)) return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Passes only when the change is strictly below the limit. For 12 against a previous 10,
        /// the change is 2, which passes an absolute limit of 3. As a percentage it is 2/10*100 =
        /// 20, which fails a limit of 15.
        /// </summary>
        private bool CheckValue(float value, bool isPercentage, float currentVal, float previousVal)
        {
            var dif = Math.Abs(currentVal - previousVal);

            if (!isPercentage)
            {
                return dif < value;
            }

            // A previous value of 0 makes the ratio infinite or NaN. Neither is below a finite
            // limit, so the check fails.
            return dif / Math.Abs(previousVal) * 100d < value;
        }
    }
}
