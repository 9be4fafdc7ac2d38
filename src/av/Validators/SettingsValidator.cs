/*
 * A validation step that lets a result pass only when the "autovalidation.Enabled" setting parses
 * as true and the result service confirms the results in the configured scope. The scope comes
 * from the "autovalidation.CheckType" setting: Visit, Sample and Test select the result's VisitId,
 * SampleId and ResultId respectively. If either check fails, it calls FailAsync on the request and
 * returns false. Otherwise the base handler's HandleAsync gives the outcome.
 */
using gardenor.lims.autovalidation.ResultData;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace gardenor.lims.autovalidation.av.Validators
{
    public class SettingsValidator : AbstractHandler
    {
        private readonly ILogger<SettingsValidator> Logger;
        private readonly ISettingAppService SettingAppService;
        private readonly IResultDataAppService ResultDataAppService;

        public SettingsValidator(
            ISettingAppService settingAppService,
            IResultDataAppService resultDataAppService,
            ILogger<SettingsValidator> logger) : base(resultDataAppService)
        {
            this.Logger = logger;
            this.SettingAppService = settingAppService;
            this.ResultDataAppService = resultDataAppService;
        }

        public override async Task<bool> HandleAsync(ResultDataDto request)
        {
            this.Logger.LogInformation(this.GetType().Name + " Request: '" + JsonConvert.SerializeObject(request ?? new ResultDataDto()) + "'");
            // A null request is logged above as an empty DTO and rejected here without calling
            // FailAsync.
            if (request is null)
            {
                return false;
            }

            // The || short-circuits: when the feature is disabled, CheckTypeAsync never runs and
            // the check-type setting is never read.
            if (!await this.CheckEnabledAsync().ConfigureAwait(false) ||
                !await this.CheckTypeAsync(request).ConfigureAwait(false))
            {
                this.Logger.LogInformation(this.GetType().Name + " Result: false");
                await this.FailAsync(request).ConfigureAwait(false);
                return false;
            }

            this.Logger.LogInformation(this.GetType().Name + " Result: true");
            return await base.HandleAsync(request).ConfigureAwait(false);
        }

        private async Task<bool> CheckEnabledAsync()
        {
            var autovalidationEnabled = await this.SettingAppService.GetSettingAsync("autovalidation.Enabled").ConfigureAwait(false);
            this.Logger.LogInformation("Enabled: '" + autovalidationEnabled + "'");
            // TryParse leaves enabled false for a null or unparsable value, so "yes" gives false.
            // Matching ignores case, so "True" and "true" both give true.
            bool.TryParse(autovalidationEnabled, out var enabled);
            return enabled;
        }

        private async Task<bool> CheckTypeAsync(ResultDataDto dto)
        {
            var checkType = await this.SettingAppService.GetSettingAsync("autovalidation.CheckType").ConfigureAwait(false);
            this.Logger.LogInformation("CheckType: '" + checkType + "'");
            var checkTypeEnum = CheckTypeEnum.VISIT;
            long id = 0;
            // The case labels match exactly, so "visit" or "sample" fall to default and fail the
            // request.
            switch (checkType)
            {
                case "Visit":
                    checkTypeEnum = CheckTypeEnum.VISIT;
                    id = dto.VisitId;
                    break;

                case "Sample":
                    checkTypeEnum = CheckTypeEnum.SAMPLE;
                    id = dto.SampleId;
                    break;

                case "Test":
                    checkTypeEnum = CheckTypeEnum.TEST;
                    id = dto.ResultId;
                    break;

                default:
                    this.Logger.LogInformation("CheckType: Unknown type '" + checkType + "'");
                    return false;
            }
            // The chosen scope and id decide the verdict. For example, CheckType "Sample" with
            // SampleId 42 calls CheckResultsAsync(SAMPLE, 42), and its boolean is returned as is.
            return await this.ResultDataAppService.CheckResultsAsync(checkTypeEnum, id).ConfigureAwait(false);
        }
    }
}
