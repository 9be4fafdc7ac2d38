/*
 * Sends the auto-validation commands through the Mediator library inside a scope and unit of work,
 * as a handled event would. Each test then checks the returned ExecutionResult and, where data is
 * stored, the row read back by visit id. Lab data is seeded over HTTP with SetUpLabAsync and
 * StoreResultAsync. The delta and linearity checks run on in-memory values only, and the delta
 * check runs with DryRun set.
 */
using System.Net.Http.Json;
using gardenor.lims.autovalidation.CQRS.CheckQcStatus;
using gardenor.lims.autovalidation.CQRS.DeltaCheck;
using gardenor.lims.autovalidation.CQRS.LinearityCheck;
using gardenor.lims.autovalidation.CQRS.StopResult;
using gardenor.lims.autovalidation.CQRS.ValidateUserRules;
using gardenor.lims.autovalidation.Instrument;
using gardenor.lims.autovalidation.ResultData;
using gardenor.lims.autovalidation.Rule;
using gardenor.lims.autovalidation.SandBox;
using gardenor.lims.autovalidation.Test;
using gardenor.lims.autovalidation.TestInstrument;
using gardenor.lims.common;
using Mediator;
using Microsoft.Extensions.DependencyInjection;

namespace gardenor.lims.autovalidation.Tests;

[Collection(HostCollection.Name)]
public class MediatorTests(HostFixture host)
{
    /// <summary>
    /// Send returns a ValueTask; AsTask adapts it to the Task that InScopeAsync awaits, and the
    /// scope's unit of work then commits whatever the handler wrote.
    /// </summary>
    private Task<ExecutionResult> SendAsync(ICommand<ExecutionResult> command) =>
        host.InScopeAsync(sp => sp.GetRequiredService<IMediator>().Send(command).AsTask());

    /// <summary>
    /// Single picks the row with this result id out of the visit and throws if it is missing or
    /// appears twice.
    /// </summary>
    private Task<ResultDataDto> StoredAsync(int visitId, int resultId) =>
        host.InScopeAsync(async sp => (await sp.GetRequiredService<IResultDataAppService>().GetByVisitIdAsync(visitId)).Single(x => x.ResultId == resultId));

    [Fact]
    public async Task QC_active_and_out_of_control_fails_with_code_3_and_records_the_clarity()
    {
        await host.SetUpLabAsync(11100, (11101, "Hba1c111"));
        await host.StoreResultAsync(111, 11101, 11100, 11101, "Hba1c111", "6.1");

        // The arguments are an active flag, the test's external id and the QC status; the check
        // must fail with code "3" and write the status name into the stored ValidationClarity.
        var result = await SendAsync(new CheckQCStatusCommand(true, 11101, QCStatusEnum.OutOfControl, null));

        Assert.Equal("3", result.Error!.Code);
        Assert.Contains("OutOfControl", (await StoredAsync(111, 11101)).ValidationClarity);
    }

    [Theory]
    [InlineData("no config", "2")]
    [InlineData("no previous results", "2")]
    [InlineData("last result too old", "4")]
    [InlineData("within threshold", null)]
    [InlineData("beyond threshold", "5")]
    public async Task Delta_check_decides_by_its_configuration_and_the_newest_previous_result(string deltaCase, string? expectedCode)
    {
        // In the base case the threshold is 10 absolute units within 3 days. The result 100
        // against yesterday's 95 differs by 5 and passes, while the older 50 would differ by 50,
        // so a pass shows that only the newest previous result is compared.
        var test = new TestDto { Name = "Creatinine", DeltaCheckValue = 10, DeltaCheckIsPercentage = false, DeltaCheckDayCount = 3 };
        var result = new ResultDataDto { ResultId = 1, Result = "100", ResultDate = DateTime.Now };
        var previous = new PreviousResultDto { Result = "95", ResultDate = DateTime.Now.AddDays(-1) };
        result.PreviousResults = [new PreviousResultDto { Result = "50", ResultDate = DateTime.Now.AddDays(-2) }, previous];
        switch (deltaCase)
        {
            // Without a delta value the check fails with code "2", the same code as having no
            // previous results.
            case "no config": test.DeltaCheckValue = null; break;
            case "no previous results": result.PreviousResults = []; break;
            // The only previous result left is 5 days old, outside the 3-day window, which gives
            // code "4"; RemoveAt(0) drops the 50 so it cannot be picked instead.
            case "last result too old": previous.ResultDate = DateTime.Now.AddDays(-5); result.PreviousResults.RemoveAt(0); break;
            // 100 − 80 = 20 exceeds the threshold of 10 and gives code "5".
            case "beyond threshold": previous.Result = "80"; break;
        }

        // The result has no stored row and the TestInstrumentDto is empty, so this runs only on
        // the values passed in.
        var outcome = await SendAsync(new DeltaCheckCommand(result, test, new TestInstrumentDto(), DryRun: true));

        Assert.Equal(expectedCode, outcome.Error?.Code);
    }

    [Fact]
    public async Task Linearity_check_fails_outside_the_bounds()
    {
        // With bounds 10 and 100, the value 150 lies above the range and fails, while 50 lies
        // inside it and passes.
        Assert.False((await SendAsync(new LinearityCheckCommand(1, "150", 10, 100))).IsSuccess);
        Assert.True((await SendAsync(new LinearityCheckCommand(1, "50", 10, 100))).IsSuccess);
    }

    [Fact]
    public async Task Stop_marks_the_stored_result_with_its_reason()
    {
        await host.SetUpLabAsync(11300, (11301, "Ammonia113"));
        await host.StoreResultAsync(113, 11301, 11300, 11301, "Ammonia113", "40");

        // The reason is passed as this exact string, yet the stored comment is asserted to be "QC
        // Failure", so the reason is turned into text rather than stored as is.
        await SendAsync(new StopResultCommand(11301, "CheckQCStatusHandller"));

        var stored = await StoredAsync(113, 11301);
        Assert.Equal(((byte)AVStatusEnum.Pass, "QC Failure"), (stored.AVStatusId, stored.Comment));
    }

    [Fact]
    public async Task User_rules_run_live_on_stored_results_and_as_a_dry_run_on_sandbox_rows()
    {
        var instrument = await host.SetUpLabAsync(11400, (11401, "Bicarbonate114"));
        var test = (await host.Client.GetFromJsonAsync<TestDto>($"/api/app/test/{instrument.TestInstrument[0].TestId}"))!;
        var live = await host.StoreResultAsync(114, 11401, 11400, 11401, test.Name, "24");
        // A second result on visit 115 goes into the sandbox, so the dry run has a sandbox row to
        // write to.
        var trial = await host.StoreResultAsync(115, 11501, 11400, 11401, test.Name, "25");
        await host.PostAsync<SandBoxDto>("/api/app/sand-box", new CreateUpdateSandBoxDto { ResultIds = [trial.Id] });
        var rule = await host.PostAsync<RuleDto>("/api/app/rule", new CreateUpdateRuleDto
        {
            Name = "bicarbonate", IsActive = true, RuleExpression = $$"""rule b when isResulted("{{test.Name}}") then autovalidate("{{test.Name}}") end"""
        });

        // The live run gives no rule id.
        await SendAsync(new ValidateUserRulesCommand(live, test, instrument.TestInstrument[0]));
        // The dry run is limited to the new rule through RuleId.
        await SendAsync(new ValidateUserRulesCommand(trial, test, instrument.TestInstrument[0], DryRun: true, RuleId: rule.Id));

        Assert.Equal((byte)AVStatusEnum.InProgress, (await StoredAsync(114, 11401)).AVStatusId);
        // The trial result's stored row stays None, so the dry run wrote only to the sandbox row
        // for visit 115, which becomes InProgress.
        Assert.Equal((byte)AVStatusEnum.None, (await StoredAsync(115, 11501)).AVStatusId);
        var row = (await host.Client.GetFromJsonAsync<List<SandBoxDto>>("/api/app/sand-box/by-visit-id?visitId=115"))!.Single();
        Assert.Equal((byte)AVStatusEnum.InProgress, row.AVStatusId);
    }

    [Fact]
    public async Task Create_update_result_stores_a_new_out_of_range_result_and_stops_it()
    {
        var instrument = await host.SetUpLabAsync(11600, (11601, "Phosphate116"));
        (await host.Client.PutAsJsonAsync($"/api/app/instrument/test-instrument-entity?instrumentId={instrument.Id}", new UpdateTestInstrumentDto
        {
            TestId = instrument.TestInstrument[0].TestId, IsActive = true, AVActive = true, LinearityMin = 0.3f, LinearityMax = 10
        })).EnsureSuccessStatusCode();
        // The value 12 is above the linearity maximum of 10, and visit 116 has no stored row yet,
        // so the command must create one.
        var result = new ResultDataDto { VisitId = 116, SampleId = 116, ResultId = 11601, InstrumentId = 11600, TestId = 11601, TestName = "Phosphate116", Result = "12", TestStatusId = 4 };

        var outcome = await SendAsync(new CreateUpdateResultCommand(result));

        Assert.False(outcome.IsSuccess);
        var stored = await StoredAsync(116, 11601);
        // The stored comment equals the returned error message, and the status is Pass.
        Assert.Equal(((byte)AVStatusEnum.Pass, outcome.Error!.Message), (stored.AVStatusId, stored.Comment));
    }
}
