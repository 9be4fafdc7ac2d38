/*
 * A validation step that passes a result only when its test is found and flagged for
 * autovalidation. A missing test, an unset AVActive or an AVActive of false each logs the test (an
 * empty DTO when it is missing), calls FailAsync on the request and returns false. Otherwise the
 * base handler's HandleAsync gives the outcome.
 */
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Test;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace gardenor.lims.autovalidation.av.Validators
{
    public class TestValidator : AbstractHandler
    {
        private readonly ILogger<TestValidator> Logger;
        private readonly ITestAppService TestAppService;

        public TestValidator(
            IResultDataAppService resultDataAppService,
            ITestAppService testAppService,
            ILogger<TestValidator> logger) : base(resultDataAppService)
        {
            this.Logger = logger;
            this.TestAppService = testAppService;
        }

        public override async Task<bool> HandleAsync(ResultDataDto request)
        {
            this.Logger.LogInformation(this.GetType().Name + " Request: '" + JsonConvert.SerializeObject(request ?? new ResultDataDto()) + "'");
            // A null request is rejected without calling FailAsync, unlike a failed test check.
            if (request is null)
            {
                return false;
            }

            // Looks the test up by the request's TestId through GetByGlabTestIdAsync.
            var test = await this.TestAppService.GetByGlabTestIdAsync(request.TestId).ConfigureAwait(false);
            // AVActive is nullable and null counts as inactive, so only an explicit true lets the
            // chain go on.
            if (test is null ||
                !test.AVActive.HasValue ||
                !test.AVActive.Value)
            {
                this.Logger.LogInformation(this.GetType().Name + " Result: false");
                this.Logger.LogInformation(this.GetType().Name + " CreateUpdateTestDto: '" + JsonConvert.SerializeObject(test ?? new TestDto()) + "'");
                await this.FailAsync(request).ConfigureAwait(false);
                return false;
            }

            this.Logger.LogInformation(this.GetType().Name + " Result: true");
            return await base.HandleAsync(request).ConfigureAwait(false);
        }
    }
}
